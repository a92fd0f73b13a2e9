/*
 * Device warning event data: a message and an untyped info object, both writable after
 * construction through public setters.
 */
using System;

namespace Connect.Core.Devices.Events
{
    public class DeviceWarningEventArgs:EventArgs
    {
        public DeviceWarningEventArgs(string message, object infoData)
        {
            Message = message;
            InfoData = infoData;
        }

        public string Message { get; set; }

        public object InfoData { get; set; }
    }
}
