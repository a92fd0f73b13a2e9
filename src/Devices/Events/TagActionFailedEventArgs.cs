/*
 * Base event data pairing a tag with the exception that made an action on it fail;
 * PrintTagFailedEventArgs builds on it.
 */
using System;
using Connect.Core.Tag;

namespace Connect.Core.Devices.Events
{
    public class TagActionFailedEventArgs : EventArgs
    {
        public TagActionFailedEventArgs(ITag tag, Exception exception)
        {
            Tag = tag;
            Cause = exception;
        }

        public ITag Tag { get; private set; }

        public Exception Cause { get; private set; }
    }
}
