/*
 * Event data carrying the new ETransponderType value, assigned in the constructor and read-only
 * afterwards.
 */
using System;
using Connect.Core.Tag;

namespace Connect.Core.Devices.Events
{
    public class TransponderTypeChangedEventArgs:EventArgs
    {
        public TransponderTypeChangedEventArgs(ETransponderType transponderType)
        {
            TransponderType = transponderType;
        }

        public ETransponderType TransponderType { get; private set; }
    }
}
