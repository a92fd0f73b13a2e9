/*
 * Event data carrying one received key character, set at construction and read-only.
 */
using System;

namespace Connect.Core.Devices.Events
{
    public class KeyPressReceivedEventArgs : EventArgs
    {
        public KeyPressReceivedEventArgs(char c)
        {
            Character = c;
        }

        public char Character { get; private set; }
    }
}
