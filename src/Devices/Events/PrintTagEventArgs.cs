using System;
using Connect.Core.Devices.Printer;
using Connect.Core.Tag;

namespace Connect.Core.Devices.Events
{
    public class PrintTagEventArgs : EventArgs
    {
        /// <summary>
        /// Used for job states with no tag or printer response, so handlers must allow both to be
        /// null.
        /// </summary>
        public PrintTagEventArgs(PrintJobState jobState) : this(null, jobState, null)
        {}

        /// <summary>
        /// All properties are settable, so a handler can change the values later handlers read.
        /// </summary>
        public PrintTagEventArgs(ITag tag,PrintJobState jobState, AbstractPrinterResponseCollection printerResponses)
        {
            Tag = tag;
            PrintJobState = jobState;
            PrinterResponses = printerResponses;
        }
        /// <summary>
        /// Job status that is currently fired.
        /// </summary>
        public PrintJobState PrintJobState { get; set; }
        /// <summary>
        /// Tag which is last stored in print infopoint
        /// </summary>
        public ITag Tag { get; set; }
        /// <summary>
        /// Returns Printer Response.
        /// </summary>
        public AbstractPrinterResponseCollection PrinterResponses { get; set; }
    }
}
