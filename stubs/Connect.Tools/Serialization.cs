// Stand-in for the maker's helper library (Connect.Tools): XML serialization helpers and the
// serializable wrappers that the SDK's configuration classes use.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Connect.Tools.Serialization
{
    public static class SerializationHelper
    {
        private static readonly ConcurrentDictionary<string, XmlSerializer> _serializers = new ConcurrentDictionary<string, XmlSerializer>();

        public static T Deserialize<T>(this string xml)
        {
            return Deserialize<T>(typeof(T), xml);
        }

        /// <summary>Builds an object of the given runtime type from the XML; the root element may have any name.</summary>
        public static T Deserialize<T>(Type type, string xml)
        {
            var root = XElement.Parse(xml).Name.LocalName;
            var serializer = _serializers.GetOrAdd(type.AssemblyQualifiedName + "|" + root,
                _ => new XmlSerializer(type, new XmlRootAttribute(root)));
            using (var reader = new StringReader(xml))
            {
                return (T)serializer.Deserialize(reader);
            }
        }
    }

    /// <summary>A TimeSpan that XML holds as its text: milliseconds, or seconds with s.</summary>
    public class SerializableTimeSpan
    {
        public SerializableTimeSpan()
        {
        }

        public SerializableTimeSpan(TimeSpan value)
        {
            Value = value;
        }

        [XmlIgnore]
        public TimeSpan Value { get; set; }

        [XmlText]
        public string Text
        {
            get { return ((long)Value.TotalMilliseconds).ToString(CultureInfo.InvariantCulture); }
            set { Value = Parse(value).Value; }
        }

        public static SerializableTimeSpan Parse(string s)
        {
            s = s.Trim();
            if (s.EndsWith("s"))
                return new SerializableTimeSpan(TimeSpan.FromSeconds(double.Parse(s.Substring(0, s.Length - 1), CultureInfo.InvariantCulture)));
            return new SerializableTimeSpan(TimeSpan.FromMilliseconds(double.Parse(s, CultureInfo.InvariantCulture)));
        }

        public static implicit operator TimeSpan(SerializableTimeSpan value)
        {
            return value.Value;
        }

        public static implicit operator SerializableTimeSpan(TimeSpan value)
        {
            return new SerializableTimeSpan(value);
        }
    }

    /// <summary>
    /// A dictionary that XmlSerializer reads and writes as &lt;Item Key="k"&gt; elements, each holding
    /// the XML of its value.
    /// </summary>
    public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>, IXmlSerializable
    {
        private static readonly XmlSerializer _valueSerializer = new XmlSerializer(typeof(TValue));

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            var element = (XElement)XNode.ReadFrom(reader);
            foreach (var item in element.Elements())
            {
                var key = (TKey)TypeDescriptor.GetConverter(typeof(TKey)).ConvertFromInvariantString((string)item.Attribute("Key"));
                using (var valueReader = item.Elements().First().CreateReader())
                {
                    this[key] = (TValue)_valueSerializer.Deserialize(valueReader);
                }
            }
        }

        public void WriteXml(XmlWriter writer)
        {
            foreach (var pair in this)
            {
                writer.WriteStartElement("Item");
                writer.WriteAttributeString("Key", Convert.ToString(pair.Key, CultureInfo.InvariantCulture));
                _valueSerializer.Serialize(writer, pair.Value);
                writer.WriteEndElement();
            }
        }
    }
}
