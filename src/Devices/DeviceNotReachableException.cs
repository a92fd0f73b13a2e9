/*
 * Device error for a device that cannot be reached; catching DeviceException also catches it.
 */
using System;

namespace Connect.Core.Devices
{
    public class DeviceNotReachableException : DeviceException
    {
        public DeviceNotReachableException(string message)
            : base(message)
        {
        }

        public DeviceNotReachableException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
