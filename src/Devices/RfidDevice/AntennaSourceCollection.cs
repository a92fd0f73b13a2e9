/*
 * Holds antenna sources in a SortedDictionary keyed by each source's Name, so enumeration,
 * GetValueByIndex, GetFirstValidAntenna and ToString all walk the sources in ascending key order.
 * Lookups by name go straight to the dictionary. Lookups by InternalId scan every value and take
 * the first match. Add is the only member that inserts, and it keys each source on the Name it has
 * at that moment.
 */
using System.Xml.Serialization;
using System.Collections;
using System.Collections.Generic;

namespace Connect.Core.Devices.RfidDevice
{
    [XmlInclude( typeof( AntennaSource ) )]
    public class AntennaSourceCollection : IEnumerable
    {
        /// <summary>
        /// Null only when the first constructor is given null; GetFirstValidAntenna is the only
        /// member that checks for that case.
        /// </summary>
        SortedDictionary<string, AntennaSource> _antennaSources;

        /// <summary>
        /// Keeps the caller's dictionary itself rather than a copy, so entries added through either
        /// reference appear in both.
        /// </summary>
        public AntennaSourceCollection( SortedDictionary<string, AntennaSource> antennaSources )
        {
            _antennaSources = antennaSources;
        }

        public AntennaSourceCollection()
        {
            _antennaSources = new SortedDictionary<string, AntennaSource>();
        }

        public int Count
        {
            get { return _antennaSources.Count; }
        }

        /// <summary>
        /// The dictionary's key collection, in ascending key order.
        /// </summary>
        public ICollection Names
        {
            get { return _antennaSources.Keys; }
        }

        /// <summary>
        /// Throws KeyNotFoundException for an unknown name; call Contains(string) first when the
        /// name may be absent.
        /// </summary>
        public AntennaSource this[string name]
        {
            get { return _antennaSources[name]; }
        }

        /// <summary>
        /// Scans in key order and returns the first source whose InternalId matches, or null when
        /// none does; nothing here keeps ids unique.
        /// </summary>
        [XmlIgnore]
        public AntennaSource this[int internalId]
        {
            get
            {
                foreach( KeyValuePair<string, AntennaSource> entry in _antennaSources )
                    if ( entry.Value.InternalId == internalId )
                        return entry.Value;
                return null;
            }
        }

        /// <summary>
        /// Counts positions while walking the sorted entries, so index 0 is the source with the
        /// smallest key. A negative or too-large index returns null. Example: with keys "A1", "A2"
        /// and "B1", index 2 gives the "B1" source.
        /// </summary>
        public AntennaSource GetValueByIndex( int index )
        {
            AntennaSource value = null;

            int counter = 0;
            foreach( KeyValuePair<string, AntennaSource> entry in _antennaSources )
            {
                if ( counter == index )
                {
                    value = entry.Value;
                    break;
                }
                counter++;
            }

            return value;
        }

        /// <summary>
        /// Returns the value with the smallest key without inspecting it, or null when the
        /// dictionary is null or empty.
        /// </summary>
        public AntennaSource GetFirstValidAntenna()
        {
            if ( _antennaSources == null )
                return null;

            foreach( KeyValuePair<string, AntennaSource> entry in _antennaSources )
                return entry.Value;
            return null;
        }

        /// <summary>
        /// Builds one line per source in key order, each ending in \r\n; an empty collection yields
        /// an empty string.
        /// </summary>
        public override string ToString()
        {
            string s = string.Empty;
            foreach( AntennaSource antennaSource in _antennaSources.Values )
                s += string.Format( "Antenna: {0}, RFPower: {1}, State: {2} \r\n", antennaSource.Name, antennaSource.RfPower, antennaSource.GetAntennaState.ToString() );
            return s;
        }

        public bool Contains( string name )
        {
            return _antennaSources.ContainsKey( name );
        }

        /// <summary>
        /// Scans all values linearly, unlike the keyed Contains(string).
        /// </summary>
        public bool Contains( int internalId )
        {
            foreach( AntennaSource antennaSource in _antennaSources.Values )
                if ( antennaSource.InternalId == internalId )
                    return true;
            return false;
        }

        /// <summary>
        /// SortedDictionary.Add throws ArgumentException when a source with the same Name is
        /// already present, and ArgumentNullException when Name is null.
        /// </summary>
        public void Add( AntennaSource antennaSource )
        {
            _antennaSources.Add( antennaSource.Name, antennaSource );
        }

        #region IEnumerable Members

        /// <summary>
        /// Yields the AntennaSource values in ascending key order.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return _antennaSources.Values.GetEnumerator();
        }

        #endregion
    }
}
