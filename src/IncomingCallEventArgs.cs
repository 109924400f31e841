/*
 * Carries one call's key and status to IncomingCall handlers, with the caller's name and number
 * when they are known.
 */
using System;

namespace Cyvato.Switchvox
{
    public class IncomingCallEventArgs : EventArgs
    {
        public string callKey { get; private set; }
        public string status { get; private set; }
        public string name { get; private set; }
        public string number { get; private set; }

        public IncomingCallEventArgs(string callKey, string status, string name, string number)
        {
            this.callKey = callKey;
            this.status = status;
            this.name = name;
            this.number = number;
        }

        /// <summary>
        /// For updates without caller details, such as a hang-up; name and number stay null.
        /// </summary>
        public IncomingCallEventArgs(string callKey, string status)
        {
            this.callKey = callKey;
            this.status = status;
            this.name = null;
            this.number = null;
        }
    }
}
