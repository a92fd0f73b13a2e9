/*
 * Holds two event data types, one for a refreshed tag array and one for a cleared list that
 * carries only an integer ID.
 */
using System;
using Connect.Core.Tag;
using Connect.Core.DataModel;

namespace Connect.Core.Devices.Events
{
    // Meldet die aktuelle Liste der Tags
    public class TagListUpdatedEventArgs : EventArgs
    {
        public TagListUpdatedEventArgs(ITag[] tags)
        {
            Tags = tags;
        }

        public ITag[] Tags { get; private set; }
    }

    // Meldet das Leeren der Tag-Liste
    public class TagListClearedEventArgs : EventArgs
    {
        /// <summary>
        /// A public field rather than a property, so any handler can overwrite it.
        /// </summary>
        public int InternalId;

        public TagListClearedEventArgs(int internalId)
        {
            InternalId = internalId;
        }
    }

}
