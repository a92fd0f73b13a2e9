/*
 * Three visibility levels for a device property, set through the DeviceProperty attribute.
 */
namespace Connect.Core.Devices.Configuration
{
    public enum DevicePropertyVisibility
    {
        Visible,
        Invisible,
        Hidden
    }
}
