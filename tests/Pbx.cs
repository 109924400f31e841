using System;
using System.Collections.Concurrent;
using System.Net.Http;

using Cyvato.Switchvox;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The PBX stand-in that tests/run.sh starts (stubs/pbx), under two host strings, and its phones.
    /// </summary>
    static class Pbx
    {
        public const string Host = "localhost:18443";
        public const string OtherHost = "localhost:18444";
        public const string ServerUUID = "5f1c2a4e-8d3b-4c7e-9a61-2b7d0e94c3a8";

        private static readonly HttpClient phones = new HttpClient { BaseAddress = new Uri("http://localhost:18080/phone/") };

        private static string post(string path)
        {
            HttpResponseMessage response = phones.PostAsync(path, null).Result;
            response.EnsureSuccessStatusCode();
            return response.Content.ReadAsStringAsync().Result;
        }

        public static string Ring(string extension, string name, string number) =>
            post("ring?extension=" + extension + "&name=" + Uri.EscapeDataString(name) + "&number=" + number);

        public static void Answer(string call) => post("answer?call=" + call);

        public static void Hangup(string call) => post("hangup?call=" + call);
    }

    /// <summary>
    /// Collects the events of one RealtimeAPI in the order they are raised.
    /// </summary>
    class Watch
    {
        private readonly BlockingCollection<EventArgs> events = new BlockingCollection<EventArgs>();

        /// <summary>
        /// The events taken so far, for the message of a failed assertion.
        /// </summary>
        public string Seen { get; private set; } = "";

        public Watch(RealtimeAPI api)
        {
            api.Error += (sender, e) => events.Add(e);
            api.StatusChange += (sender, e) => events.Add(e);
            api.IncomingCall += (sender, e) => events.Add(e);
        }

        /// <summary>
        /// The next event of type T, passing over events of other types; fails after the timeout.
        /// </summary>
        public T Next<T>(int seconds = 5) where T : EventArgs
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (events.TryTake(out EventArgs e, Math.Max(0, (int)(end - DateTime.UtcNow).TotalMilliseconds)))
            {
                Seen += e is ErrorEventArgs error ? " " + error.code + " " + error.message
                    : e is StatusChangeEventArgs change ? " " + change.status : " call";
                if (e is T found) { return found; }
            }
            Assert.Fail("No " + typeof(T).Name + " within " + seconds + " seconds; seen:" + Seen);
            return null;
        }
    }
}
