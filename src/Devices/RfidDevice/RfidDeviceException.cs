/*
 * Device error raised by RFID readers; catching DeviceException also catches it.
 */
using System;

namespace Connect.Core.Devices.RfidDevice
{
    public class RfidDeviceException : DeviceException
    {
        public RfidDeviceException(string message)
            : base(message)
        {
        }

        public RfidDeviceException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
