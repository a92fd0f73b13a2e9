/*
 * Event data carrying the new PrinterStatus, set once in the constructor and exposed through a
 * read-only property.
 */
using System;
using Connect.Core.Devices.Printer;

namespace Connect.Core.Devices.Events
{
    public class PrinterStatusChangedEventArgs : EventArgs
    {
        public PrinterStatusChangedEventArgs(PrinterStatus status)
        {
            PrinterStatus = status;
        }

        public PrinterStatus PrinterStatus { get; private set; }
    }
}
