/*
 * Event data carrying one activation flag, set in the constructor and read-only afterwards.
 */
using System;

namespace Connect.Core.Devices.Events
{
    public class ActivationStatusChangedEventArgs : EventArgs
    {
        public ActivationStatusChangedEventArgs(bool active)
        {
            Active = active;
        }

        public bool Active { get; private set; }
    }

}
