/*
 * An RFID reader; it adds nothing to IDevice and only marks the type.
 */
using Connect.Core.Devices;

namespace Connect.Core.Devices.RfidDevice
{
    public interface IRfidDevice : IDevice
    {
    }
}
