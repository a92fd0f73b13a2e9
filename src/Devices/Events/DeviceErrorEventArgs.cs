/*
 * Event data wrapping the exception behind a device error, set once and read-only.
 */
using System;

namespace Connect.Core.Devices.Events
{
    public class DeviceErrorEventArgs : EventArgs
    {
        public DeviceErrorEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; private set; }
    }
}
