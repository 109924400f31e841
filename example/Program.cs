// Example: signs in as an extension, prints its account, then watches its line over the realtime API.
// Usage: Example HOST EXTENSION PASSWORD, then one command a line: "dial NUMBER",
// "user HOST EXTENSION PASSWORD", "info"; an empty line or the end of input ends it.
using System;
using System.Collections.Generic;

using Cyvato.Switchvox;

class Example
{
    static void Main(string[] args)
    {
        if (args.Length != 3)
        {
            Console.WriteLine("Usage: Example HOST EXTENSION PASSWORD");
            return;
        }

        ExtendAPI extendAPI = new ExtendAPI(args[0], args[1], args[2]);
        extendAPI.Error += (sender, e) => Console.WriteLine("Error " + e.code + ": " + e.message);
        printInfo(extendAPI.getMyInfo());

        RealtimeAPI realtimeAPI = new RealtimeAPI(args[0], args[1], args[2]);
        realtimeAPI.Error += (sender, e) => Console.WriteLine("Error " + e.code + ": " + e.message);
        realtimeAPI.StatusChange += (sender, e) => Console.WriteLine("StatusChange " + e.status);
        realtimeAPI.IncomingCall += (sender, e) =>
            Console.WriteLine("IncomingCall " + e.callKey + " " + e.status + " " + e.name + " " + e.number);
        realtimeAPI.connect();

        string line;
        while (!String.IsNullOrEmpty(line = Console.ReadLine()))
        {
            string[] words = line.Split(' ');
            if (words[0] == "dial" && words.Length == 2) { realtimeAPI.dial(words[1]); }
            else if (words[0] == "user" && words.Length == 4)
            {
                extendAPI.changeUser(words[1], words[2], words[3]);
                realtimeAPI.changeUser(words[1], words[2], words[3]);
            }
            else if (words[0] == "info") { printInfo(extendAPI.getMyInfo()); }
            else { Console.WriteLine("Commands: dial NUMBER, user HOST EXTENSION PASSWORD, info"); }
        }
    }

    static void printInfo(Dictionary<string, string> info)
    {
        if (info != null) { Console.WriteLine("Account " + info["accountID"] + " on server " + info["serverUUID"]); }
    }
}
