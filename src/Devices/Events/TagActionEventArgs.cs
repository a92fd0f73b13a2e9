/*
 * Wraps a tag, its quality and optional custom data as event arguments; each constructor chains
 * down to the three-argument one, which assigns all three properties.
 */
using System;
using Connect.Core.Devices.RfidDevice;
using Connect.Core.Tag;

namespace Connect.Core.Devices.Events
{
    public class TagActionEventArgs : EventArgs
    {
        /// <summary>
        /// Passes null for quality and data.
        /// </summary>
        public TagActionEventArgs(ITag tag)
            : this(tag, null)
        {
        }

        public TagActionEventArgs(ITag tag, Quality quality)
            : this(tag, quality, null)
        {

        }

        public TagActionEventArgs(ITag tag, Quality quality, object customData)
        {
            this.Tag = tag;
            Quality = quality;
            Data = customData;
        }

        public TagActionEventArgs(TagInfo tagInfo):this(tagInfo.Tag,tagInfo.Quality)
        {
            // Replaces the null Data left by the chained constructor with the TagInfo's own data.
            Data = tagInfo.Data;
        }

        public ITag Tag { get; private set; }

        public Quality Quality { get; private set; }

        public object Data { get; private set; }
    }
}
