/*
 * Exception for barcode scanner errors, with a message and optionally the inner exception that
 * caused it.
 */
using System;

namespace Connect.Core.Devices
{
    public class BarcodeScannerException : Exception
    {
        public BarcodeScannerException(string message)
            : base(message)
        {
        }

        public BarcodeScannerException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
