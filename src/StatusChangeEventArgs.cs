/*
 * Carries the RealtimeAPI login status, LoggedIn or LoggedOut, to StatusChange handlers.
 */
using System;

namespace Cyvato.Switchvox
{
    public class StatusChangeEventArgs : EventArgs
    {
        public RealtimeAPI.Status status { get; private set; }

        public StatusChangeEventArgs(RealtimeAPI.Status status)
        {
            this.status = status;
        }
    }
}
