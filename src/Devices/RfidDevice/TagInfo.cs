/*
 * Bundles a tag with its read quality and an untyped data object, all set once in the constructor.
 */
using Connect.Core.Tag;

namespace Connect.Core.Devices.RfidDevice
{
    public class TagInfo
    {
        public TagInfo(ITag tag, Quality quality, object data)
        {
            Tag = tag;
            Quality = quality;
            Data = data;
        }

        public ITag Tag { get; private set; }

        public Quality Quality { get; private set; }

        public object Data { get; private set; }
    }
}
