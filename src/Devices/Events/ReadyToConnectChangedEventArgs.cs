/*
 * Event data for a ready-to-connect change; the flag lives in a readonly field, so it cannot
 * change after construction.
 */
using System;

namespace Connect.Core.Devices.Events
{
    public class ReadyToConnectChangedEventArgs : EventArgs
    {
        private readonly bool readyToConnect; 

        public ReadyToConnectChangedEventArgs(bool readyToConnect)
        {
            this.readyToConnect = readyToConnect;
        }

        public bool ReadyToConnect
        {
            get { return readyToConnect; }
        }
    }
}
