/*
 * Device error for a device that is not active; catching DeviceException also catches it.
 */
using System;

namespace Connect.Core.Devices
{
    public class DeviceNotActiveException : DeviceException
    {
        public DeviceNotActiveException(string message)
            : base(message)
        {
        }

        public DeviceNotActiveException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
