/*
 * Contract for battery-driven devices: a settable poll interval for battery status and an event
 * reporting battery level changes.
 */
namespace Connect.Core.Devices
{
    using System;
    using Connect.Core.Devices.Events;
    using Connect.Tools.Serialization;

    public interface IBatteryDrivenDevice
    {
        event EventHandler<BatteryLevelChangedEventArgs> BatteryLevelChanged;

        SerializableTimeSpan BatteryStatusPollInterval { get; set; }
    }
}
