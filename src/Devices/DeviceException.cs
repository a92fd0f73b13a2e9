/*
 * Base of the device exceptions, carrying a message and optionally an inner exception.
 */
using System;

namespace Connect.Core.Devices
{
    public class DeviceException : Exception
    {
        public DeviceException(string message)
            : base(message)
        {
        }

        public DeviceException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
