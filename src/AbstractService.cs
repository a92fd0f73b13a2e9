/*
 * Holds a named service's XML configuration: Init(XElement) stores the element in Config, which
 * XML serialization skips, and then runs the overridable parameterless Init hook.
 */
using System.Xml.Linq;
using System.Xml.Serialization;

namespace Connect.Core
{
    public abstract class AbstractService
    {
        public string Name { get; set; }

        [XmlIgnore]
        public XElement Config { get; set; }

        public void Init(XElement config)
        {
            Config = config;
            Init();
        }

        public virtual void Init()
        {
        }
    }
}
