/*
 * Device error for a device that is not yet initialised; catching DeviceException also catches it.
 */
using System;

namespace Connect.Core.Devices
{
    public class DeviceNotInitializedException : DeviceException
    {
        public DeviceNotInitializedException(string message)
            : base(message)
        {
        }

        public DeviceNotInitializedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
