/*
 * Device error for a device that is not connected; catching DeviceException also catches it.
 */
using System;

namespace Connect.Core.Devices
{
    public class DeviceNotConnectedException : DeviceException
    {
        public DeviceNotConnectedException(string message)
            : base(message)
        {
        }

        public DeviceNotConnectedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
