/*
 * Holds a received device GUID as a string; the type does not derive from EventArgs.
 */
using System;

namespace Connect.Core.Devices.Events
{
    public class DeviceGuidReceivedEventArgs
    {
        public DeviceGuidReceivedEventArgs(String guid)
        {
            DeviceGuid = guid;
        }

        public String DeviceGuid { get; private set; }
    }
}
