/*
 * Event data wrapping the BarcodeScannerException of a failed scan, fixed at construction and
 * read-only.
 */
using System;

namespace Connect.Core.Devices.Events
{
    public class BarcodeScanFailureEventArgs:EventArgs
    {
        public BarcodeScanFailureEventArgs(BarcodeScannerException exception)
        {
            Exception = exception;
        }

        public BarcodeScannerException Exception { get; private set; }
    }
}
