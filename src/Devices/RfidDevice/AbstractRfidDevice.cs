using System;
using System.Xml.Serialization;
using Connect.Core.Devices.Configuration;
using Connect.Core.Devices.Events;
using Connect.Core.Tag;
using Connect.Tools;

namespace Connect.Core.Devices.RfidDevice
{
    /// <summary>
    /// Base of the RFID readers: creates the tags a reader sees, keeps them in its TagList while it
    /// is active and reports changes of that list.
    /// </summary>
    public abstract class AbstractRfidDevice : AbstractDevice, IRfidDevice
    {
        private readonly TagList _tagList = new TagList();

        public event EventHandler<TagListChangedEventArgs> TagListChanged;

        /// <summary>The tags seen since the device was activated.</summary>
        [XmlIgnore]
        [DeviceProperty(Visibility = DevicePropertyVisibility.Invisible)]
        public TagList TagList
        {
            get { return _tagList; }
        }

        /// <summary>Writes the tag's changed data to it.</summary>
        public void Store(ITag tag)
        {
            StoreImpl(tag);
        }

        public void Store(ITag tag, EpcSelectionMask selectionMask)
        {
            StoreImpl(tag, selectionMask);
        }

        protected override void InitImpl()
        {
        }

        protected abstract void StoreImpl(ITag tag);

        protected abstract void StoreImpl(ITag tag, EpcSelectionMask selectionMask);

        /// <summary>Creates a tag of the given type (DataModelTag when null) seen by this device.</summary>
        protected ITag CreateTagImpl(Type customTagType, ETransponderType transponderType, IIdentifier identifier)
        {
            return (ITag)Activator.CreateInstance(customTagType ?? typeof(DataModelTag), transponderType, identifier, this);
        }

        /// <summary>Puts the tag into the TagList; a tag that is new there is reported as added.</summary>
        protected void TagSeen(ITag tag)
        {
            if (_tagList.Add(tag))
            {
                OnTagListChanged(new TagListChangedEventArgs(_tagList.Tags, new[] { tag }, new ITag[0]));
            }
        }

        /// <summary>Deactivation empties the TagList and reports the tags it held as removed.</summary>
        protected override void OnActivationStatusChanged(ActivationStatusChangedEventArgs e)
        {
            if (!e.Active)
            {
                var removed = _tagList.Clear();
                if (removed.Length > 0)
                {
                    OnTagListChanged(new TagListChangedEventArgs(new ITag[0], new ITag[0], removed));
                }
            }
            base.OnActivationStatusChanged(e);
        }

        protected virtual void OnTagListChanged(TagListChangedEventArgs e)
        {
            EventsHelper.SyncEvent(this, TagListChanged, e);
        }
    }
}
