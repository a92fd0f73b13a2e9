/*
 * Event arguments carrying only an int tick count, fixed by the constructor.
 */
using System;

namespace Connect.Core.IO.Protocol
{
    public class RawDataReceivedEventArgs : EventArgs
    {
        public RawDataReceivedEventArgs(int tickCount)
        {
            this.TickCount = tickCount;
        }

        public int TickCount { get; private set; }
    }
}
