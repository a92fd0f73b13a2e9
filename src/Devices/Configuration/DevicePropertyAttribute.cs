/*
 * Per-property attribute carrying a display name, category, description, a default value as text
 * and a visibility setting; every property has a public setter, so values can come from a
 * constructor or from named arguments.
 */
using System;


namespace Connect.Core.Devices.Configuration
{
    [AttributeUsageAttribute(AttributeTargets.Property, AllowMultiple = false)]
    public class DevicePropertyAttribute : Attribute
    {
        public DevicePropertyAttribute()
        { }

        public DevicePropertyAttribute(string displayName, string category, string description, string defaultString,
            DevicePropertyVisibility visibility)
        {
            DisplayName = displayName;
            Description = description;
            Category = category;
            Visibility = visibility;
            DefaultString = defaultString;
        }

        /// <summary>
        /// Leaves Visibility at the enum's default (zero) value.
        /// </summary>
        public DevicePropertyAttribute(string displayName, string category, string description, string defaultString)
        {
            DisplayName = displayName;
            Description = description;
            Category = category;
            DefaultString = defaultString;
        }

        public string DisplayName { get; set; }

        public string Description { get; set; }

        public string Category { get; set; }

        public String DefaultString { get; set; }

        public DevicePropertyVisibility Visibility { get; set; }

        /// <summary>
        /// No constructor sets this; it is filled only through a named argument or the setter.
        /// </summary>
        public string ArrayChoices { get; set; }
    }
}
