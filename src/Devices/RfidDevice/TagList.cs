using System.Collections.Generic;
using System.Linq;
using Connect.Core.Tag;

namespace Connect.Core.Devices.RfidDevice
{
    /// <summary>The tags a device currently sees, one per identifier.</summary>
    public class TagList
    {
        private readonly Dictionary<IIdentifier, ITag> _tags = new Dictionary<IIdentifier, ITag>();

        public int Count
        {
            get { lock (_tags) { return _tags.Count; } }
        }

        public ITag[] Tags
        {
            get { lock (_tags) { return _tags.Values.ToArray(); } }
        }

        /// <summary>Adds the tag, or replaces the one with its identifier; true when it is new.</summary>
        public bool Add(ITag tag)
        {
            lock (_tags)
            {
                var added = !_tags.ContainsKey(tag.Identifier);
                _tags[tag.Identifier] = tag;
                return added;
            }
        }

        public bool Contains(IIdentifier identifier)
        {
            lock (_tags) { return _tags.ContainsKey(identifier); }
        }

        /// <summary>Empties the list and returns the tags it held.</summary>
        public ITag[] Clear()
        {
            lock (_tags)
            {
                var removed = _tags.Values.ToArray();
                _tags.Clear();
                return removed;
            }
        }
    }
}
