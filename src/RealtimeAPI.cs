using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;

using WebSocket4Net;
using SuperSocket.ClientEngine;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cyvato.Switchvox
{
    /// <summary>
    /// Keeps a WebSocket to /rtapiws, logs the extension in, subscribes to its line state and turns
    /// line events into IncomingCall events. A closed socket is reopened after five seconds, unless
    /// a host change replaced it.
    /// </summary>
    public class RealtimeAPI
    {
        public enum Status
        {
            LoggedOut = 0,
            LoggedIn = 1
        }

        /// <summary>
        /// Each instance counts its own command ids, from a random start that the constructor picks.
        /// </summary>
        private int commandID;
        public Status status { get; private set; }

        private string host;
        private string extension;
        private string password;
        private string serverUUID;
        private int accountID;

        private WebSocket socket;
        private bool reconnectSocketOnClose;
        private ExtendAPI userAPI;

        /// <summary>
        /// Only the reply carrying this id is treated as the login result. Replies to other
        /// commands are ignored.
        /// </summary>
        private int loginCommandID;

        public event EventHandler<ErrorEventArgs> Error;
        public event EventHandler<IncomingCallEventArgs> IncomingCall;
        public event EventHandler<StatusChangeEventArgs> StatusChange;

        /// <summary>
        /// Keys of calls seen ringing. Answered and hungup are only reported for keys listed here.
        /// </summary>
        private List<string> incomingCalls = new List<string>();

        public RealtimeAPI(string host, string extension, string password)
        {
            commandID = new Random().Next(1, 1000000);

            userAPI = new ExtendAPI(host, extension, password);
            userAPI.Error += extendAPIError;

            this.host = host;
            this.extension = extension;
            this.password = password;
        }

        public void connect()
        {
            // create WebSocket
            createWebSocket();
        }

        private void createWebSocket()
        {
            // Without a host no socket is made and status stays LoggedOut.
            if (String.IsNullOrEmpty(host)) { return; }

            socket = new WebSocket("wss://" + host + "/rtapiws");
            reconnectSocketOnClose = true;
            socket.Opened += socketOpened;
            socket.Closed += socketClosed;
            socket.Error += socketError;
            socket.MessageReceived += socketMessageReceived;

            socket.Open();
        }

        private void raiseError(ErrorEventArgs e)
        {
            if (Error != null) { Error(this, e); }
        }

        private void notifyIncomingCall(IncomingCallEventArgs e)
        {
            if (IncomingCall != null) { IncomingCall(this, e); }
        }

        private void notifyStatusChange(StatusChangeEventArgs e)
        {
            if (StatusChange != null) { StatusChange(this, e); }
        }

        private void extendAPIError(object sender, ErrorEventArgs e)
        {
            raiseError(e);
        }

        private void socketOpened(object sender, EventArgs e)
        {
            // login to Realtime API
            loginCommandID = login();
        }

        /// <summary>
        /// Runs on every close, including the one changeUser triggers. A socket to the same host is
        /// opened again, so socketOpened logs in again with the current credentials.
        /// </summary>
        private void socketClosed(object sender, EventArgs e)
        {
            // After a host change this is the old socket: changeUser reported its logout, and its
            // close may come after the new socket logged in.
            if (sender != socket) { return; }

            status = Status.LoggedOut;
            notifyStatusChange(new StatusChangeEventArgs(status));

            if (reconnectSocketOnClose)
            {
                // Waits five seconds before reopening. Any failure of Open is swallowed.
                Thread.Sleep(5000);
                // A host change while waiting made a new socket, and this one stays closed. A closed
                // socket keeps its last connection's local end point and unsent data, so a new one opens.
                if (sender != socket) { return; }
                try { createWebSocket(); }
                catch (Exception) { }
            }
        }

        private void socketError(object sender, SuperSocket.ClientEngine.ErrorEventArgs e)
        {
            raiseError(new ErrorEventArgs("RT-100", e.Exception.Message));
        }

        private void socketMessageReceived(object sender, MessageReceivedEventArgs e)
        {
            JObject result = JObject.Parse(e.Message);

            // command response
            if (result["id"] != null)
            {
                int responseID = (int)result["id"];
                // A reply without result, such as an error reply, counts as a failed command.
                bool success = result["result"] != null ? (bool)result["result"] : false;

                if (responseID == loginCommandID)
                {
                    if (success)
                    {
                        // get user account info
                        if (serverUUID == null)
                        {
                            // Account info is fetched over the HTTP API once per user. changeUser
                            // clears serverUUID so it is fetched again.
                            Dictionary<string, string> myInfo = userAPI.getMyInfo();
                            if (myInfo != null)
                            {
                                serverUUID = myInfo["serverUUID"];
                                accountID = Int32.Parse(myInfo["accountID"]);
                            }
                        }

                        // Without the account (getMyInfo raised its error) there is nothing to
                        // subscribe to, and the status stays LoggedOut.
                        if (serverUUID != null)
                        {
                            // subscribe to user changes
                            subscribe();

                            // LoggedIn is set once the subscribe request is sent, not when it is
                            // acknowledged.
                            status = Status.LoggedIn;
                        }
                    }
                    else
                    {
                        status = Status.LoggedOut;

                        // A failed login reply is expected to carry its message in error.data.
                        string message = (string)result["error"]["data"];
                        raiseError(new ErrorEventArgs("RT-200", message));
                    }

                    notifyStatusChange(new StatusChangeEventArgs(status));
                }
            }
            // subscription event
            else if (((string)result["method"]).Equals("state.change.extension.line"))
            {
                // ringing starts tracking a call, onThePhone reports it answered, and idle ends
                // it.
                string newStatus = (string)result["params"]["status"];

                if (newStatus.Equals("ringing"))
                {
                    // Only the first remote party is reported.
                    JToken firstRemote = result["params"]["remotes"][0];

                    string name = (string)firstRemote["callerIdName"];
                    // Phonebook calls are dropped whatever the number, and PBX calls only with
                    // number 0, because && binds tighter than ||.
                    string number = (string)firstRemote["callerIdNumber"];

                    // ignore internal system calls
                    if (name.Equals("Phonebook") ||
                        name.Equals("PBX") && number.Equals("0"))
                    { return; }

                    string callKey = (string)result["params"]["uniqueId"];
                    // A key is added on every ringing event. If a line rings twice, it stays
                    // listed after idle removes one entry.
                    incomingCalls.Add(callKey);
                    notifyIncomingCall(new IncomingCallEventArgs(callKey, newStatus, name, number));
                }
                else if (e.Message.Contains("onThePhone"))
                {
                    // onThePhone is matched anywhere in the raw message text, and it is checked
                    // before idle.
                    string callKey = (string)result["params"]["uniqueId"];

                    // answered is raised on every onThePhone event of a tracked call that has a
                    // remote party. The key stays tracked until idle.
                    if (incomingCalls.Contains(callKey) &&
                        result["params"]["remotes"].HasValues)
                    {
                        JToken firstRemote = result["params"]["remotes"][0];

                        string name = (string)firstRemote["callerIdName"];
                        string number = (string)firstRemote["callerIdNumber"];

                        notifyIncomingCall(new IncomingCallEventArgs(callKey, "answered", name, number));
                    }
                }
                else if (newStatus.Equals("idle"))
                {
                    string callKey = (string)result["params"]["uniqueId"];

                    if (incomingCalls.Contains(callKey))
                    {
                        incomingCalls.Remove(callKey);
                        notifyIncomingCall(new IncomingCallEventArgs(callKey, "hungup"));
                    }
                }
            }
        }

        /// <summary>
        /// Sends a JSON-RPC 2.0 request and returns its id. The reply arrives later in
        /// socketMessageReceived and is matched by that id.
        /// </summary>
        private int call(string method, string parameters)
        {
            int id = Interlocked.Increment(ref commandID);
            string commandString = JsonConvert.SerializeObject(JObject.Parse(@"
            {
                'jsonrpc':'2.0',
                'method':'" + method + @"',
                'params':" + parameters + @",
                'id':" + id + @"
            }"));
            socket.Send(commandString);
            return id;
        }

        private int login()
        {
            // JObject escapes the credentials as JSON strings.
            string parametersString = new JObject(
                new JProperty("extension", extension),
                new JProperty("password", password)).ToString();
            return call("login", parametersString);
        }

        private int subscribe()
        {
            // Targets this extension's account, using the serverUUID and accountID from getMyInfo.
            string parametersString = @"
            {
                'topic':'state.change.extension.line',
                'targets':
                [
                    {'account':{'serverUuid':'" + serverUUID + @"','accountId':" + accountID + @"}}
                ]
            }";
            return call("subscribe", parametersString);
        }

        /// <summary>
        /// On the same host, closing an open socket lets the reconnect path log in with the new
        /// credentials. A new host gets a fresh socket, and the old one closes without
        /// reconnecting; its logout is reported here. If the host is unchanged and the socket is not
        /// open, nothing reconnects here.
        /// </summary>
        public void changeUser(string host, string extension, string password)
        {
            bool hostChanged = this.host != host;

            this.host = host;
            this.extension = extension;
            this.password = password;
            this.serverUUID = null;
            this.accountID = 0;

            userAPI.changeUser(host, extension, password);

            if (socket != null && socket.State == WebSocketState.Open)
            {
                if (hostChanged)
                {
                    reconnectSocketOnClose = false;
                    status = Status.LoggedOut;
                    notifyStatusChange(new StatusChangeEventArgs(status));
                }
                socket.Close();
            }

            if (hostChanged) { createWebSocket(); }
        }

        /// <summary>
        /// Returns the command id. The reply to it is ignored when it arrives.
        /// </summary>
        public int dial(string number)
        {
            string parametersString = new JObject(
                new JProperty("extension", number)).ToString();
            return call("dial", parametersString);
        }
    }
}
