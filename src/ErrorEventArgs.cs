/*
 * Carries an error code and its text message to Error event handlers; the constructor sets both,
 * once.
 */
using System;

namespace Cyvato.Switchvox
{
    public class ErrorEventArgs : EventArgs
    {
        public string code { get; private set; }
        public string message { get; private set; }

        public ErrorEventArgs(string code, string message)
        {
            this.code = code;
            this.message = message;
        }
    }
}
