/*
 * Event arguments carrying one exception, exposed read-only as Cause.
 */
using System;

namespace Connect.Core.IO.Protocol
{
    public class CommandDispatcherErrorEventArgs : EventArgs
    {
        public CommandDispatcherErrorEventArgs(Exception cause)
        {
            this.Cause = cause;
        }

        public Exception Cause { get; private set; }
    }
}
