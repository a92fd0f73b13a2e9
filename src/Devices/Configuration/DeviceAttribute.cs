/*
 * Class attribute holding a device's name, display name, display group, description and visibility
 * flag, all set once by the constructor and readable only afterwards.
 */
using System;

namespace Connect.Core.Devices.Configuration
{
    /// <summary>
    /// Only classes can carry it, and AllowMultiple stays at its default, so at most once each.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DeviceAttribute:Attribute
    {
        public DeviceAttribute(string name, string displayName, string displayGroup, string description, bool isVisible)
        {
            Name = name;
            DisplayName = displayName;
            DisplayGroup = displayGroup;
            Description = description;
            IsVisible = isVisible;
        }

        public String Name { get; private set; }

        public String DisplayName { get; private set; }

        public String DisplayGroup { get; private set; }
        
        public String Description { get; private set; }

        public bool IsVisible { get; private set; }
    }
}
