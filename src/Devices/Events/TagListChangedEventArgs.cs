/*
 * Event data describing a tag list change as three arrays, the full list, the added tags and the
 * removed tags; the constructor keeps the caller's array references rather than copies.
 */
using System;
using Connect.Core.Tag;
using Connect.Core.DataModel;

namespace Connect.Core.Devices.Events
{
    public class TagListChangedEventArgs : EventArgs
    {
        public TagListChangedEventArgs(ITag[] tags, ITag[] addedTags, ITag[] removedTags)
        {
            this.tags = tags;
            this.addedTags = addedTags;
            this.removedTags = removedTags;
        }

        private readonly ITag[] tags;

        /// <summary>
        /// All three getters are virtual, so a subclass can supply its own arrays.
        /// </summary>
        public virtual ITag[] Tags
        {
            get { return tags; }
        }

        private readonly ITag[] addedTags;
        public virtual ITag[] AddedTags
        {
            get { return addedTags; }
        }

        private readonly ITag[] removedTags;
        public virtual ITag[] RemovedTags
        {
            get { return removedTags; }
        }
    }
}
