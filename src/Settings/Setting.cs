using System.ComponentModel;
using System.Xml.Serialization;

namespace Connect.Core.Settings
{
    /// <summary>
    /// One entry of the core config's Settings, e.g. &lt;Setting Value="500"/&gt;; the value is
    /// converted to the type it is asked for.
    /// </summary>
    public class Setting
    {
        [XmlAttribute]
        public string Value { get; set; }

        public T GetValue<T>()
        {
            return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(Value);
        }
    }
}
