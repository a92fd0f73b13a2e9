/*
 * Device error for a version that is not supported; catching DeviceException also catches it.
 */
using System;

namespace Connect.Core.Devices
{
    public class UnsupportedVersionException : DeviceException
    {
        public UnsupportedVersionException(string message)
            : base(message)
        {
        }

        public UnsupportedVersionException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
