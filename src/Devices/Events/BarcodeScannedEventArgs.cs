/*
 * Event data carrying the scanned IBarcodeTag, set in the constructor and readable only
 * afterwards.
 */
using Connect.Core.Tag;
using System;

namespace Connect.Core.Devices.Events
{
    public class BarcodeScannedEventArgs:EventArgs
    {
        public BarcodeScannedEventArgs(IBarcodeTag barcodeTag)
        {
            BarcodeTag = barcodeTag;
        }

        public IBarcodeTag BarcodeTag { get; private set; }
    }
}
