/*
 * Device error for a failed action on a tag; catching DeviceException also catches it.
 */
using System;

namespace Connect.Core.Devices
{
    public class DeviceTagActionException : DeviceException
    {
        public DeviceTagActionException(string message)
            : base(message)
        {
        }

        public DeviceTagActionException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
