/*
 * Failure event data for printing a tag: the base type keeps the tag and exception as Tag and
 * Cause, and this subtype adds the print job state.
 */
using System;
using Connect.Core.Devices.Printer;

namespace Connect.Core.Devices.Events
{
    public class PrintTagFailedEventArgs : Events.TagActionFailedEventArgs
    {
        public PrintTagFailedEventArgs(Tag.IDataModelTag tag, Exception ex, PrintJobState jobState) : base(tag, ex)
        {
            PrintJobState = jobState;
        }
        /// <summary>
        /// Status of print job.
        /// </summary>
        public PrintJobState PrintJobState { get; private set; }
    }
}
