/*
 * An abstract RFID reader base that binds tags to a data model and moves that model's fields
 * between tag memory and tag objects. Subclasses register one memory handler per transponder type
 * to do raw bank reads and writes. InitImpl creates a DoTMapper that maps fields onto those
 * handlers, so the store and load paths need InitImpl to have run first. Two flags keep a memory
 * read and a memory write from overlapping, and each memory call retries up to a given count
 * before rethrowing the last error. Storing writes dirty or writeable fields, creating a tag loads
 * all fields, and setting DataModel raises DataModelChanged.
 */
#region Imports

using System;
using System.Xml.Serialization;

using Connect.Tools;
using Connect.Tools.Logging;

using Connect.Core.DataModel;
using Connect.Core.Devices.Configuration;
using Connect.Core.Devices.Events;
using Connect.Core.Tag;
using System.Collections.Generic;

#endregion

namespace Connect.Core.Devices.RfidDevice
{
    public abstract class AbstractDoTReader : AbstractRfidDevice, IDataModelCapable
    {
        #region Members
        /// <summary>
        /// Backing field written only by the DataModel setter, so every assignment, including the
        /// one in InitImpl, raises DataModelChanged.
        /// </summary>
        private IDataModel currentDataModel;
        private ILog _logger = LogManager.GetLogger(typeof(AbstractDoTReader));
        /// <summary>
        /// Set for the whole retry loop of WriteMemory and cleared after it; while it is set, every
        /// ReadMemory attempt fails.
        /// </summary>
        private bool memoryWriteInProgress;
        private bool memoryReadInProgress;
        #endregion

        #region Initialization
        public AbstractDoTReader()
        {
            // Created in the constructor so subclasses can call RegisterTagMemoryHandler before
            // InitImpl; it stays empty until they do, and memory calls for an unregistered type
            // throw.
            TagMemoryHandlers = new Dictionary<ETransponderType, TagMemoryHandler>();
        }

        /// <summary>
        /// InitImpl assigns the data model through the property (the startup model DeviceService
        /// set, else the EmptyDataModel), so DataModelChanged already fires during initialisation.
        /// </summary>
        protected override void InitImpl()
        {
            base.InitImpl();
            // Until this runs, Mapper is null, and the store and load overloads that use it would
            // fail at lock, which throws ArgumentNullException on null.
            Mapper = new DoTMapper();
            DataModel = DataModel ?? new EmptyDataModel();
        }
        #endregion

        #region Properties
        [XmlIgnore]
        [DeviceProperty(Visibility = DevicePropertyVisibility.Invisible)]
        public IDataModel DataModel
        {
            get
            {
                return currentDataModel;
            }
            set
            {
                currentDataModel = value;
                OnDataModelChanged(new DataModelChangedEventArgs(currentDataModel));
            }
        }

        [DeviceProperty("Startup DataModel", "DataModel", "Defines the Datamodels at first start.", "")]
        public String StartupDataModel { get; set; }

        [XmlIgnore]
        protected DoTMapper Mapper { get; private set; }

        [XmlIgnore]
        protected Dictionary<ETransponderType, TagMemoryHandler> TagMemoryHandlers { get; private set; }
        #endregion

        #region EventHandler
        public event EventHandler<DataModelChangedEventArgs> DataModelChanged;
        #endregion

        #region Methods

        public void WriteMemory(IDataModelTag tag, EpcMemoryBank memoryBank, int start, int length, byte[] data)
        {
            // Zero retries means exactly one attempt.
            WriteMemory(tag, memoryBank, start, length, data, 0);
        }

        /// <summary>
        /// The loop runs while attempts &lt;= retries and no attempt has succeeded, so retries = 2
        /// allows up to 3 attempts. After the last failure the final exception is rethrown with
        /// `throw e`, which resets its stack trace.
        /// </summary>
        public void WriteMemory(IDataModelTag tag, EpcMemoryBank memoryBank, int start, int length, byte[] data, ushort retries)
        {
            if (!TagMemoryHandlers.ContainsKey(tag.TransponderType))
            {
                throw new Exception("The transponder type " + tag.TransponderType + " has no valid tag memory handler!");
            }
            memoryWriteInProgress = true;
            Exception e = null;
            // For banks other than EPC, the tag is reported as seen before the loop and again
            // after every attempt, whether it succeeded or failed.
            if(memoryBank != EpcMemoryBank.EPC)
            {
                 TagSeen(tag);
            }
            ushort attemptsToWrite = 0;
            bool writeSucceeded = false;
            if (memoryBank != EpcMemoryBank.EPC)
            {
                TagSeen(tag);
            }
            do
            {
                _logger.Debug("Starting write for tag " + tag.Identifier.ToString() + ", bank " + memoryBank + ", offset " + start + ", length " + length);
                try
                {
                    // The check sits inside the try, so a read in progress counts as a failed
                    // attempt that is retried rather than an immediate error.
                    if (memoryReadInProgress)
                    {
                        throw new DeviceException("You must not write to a tag while memory is being read!");
                    }

                    TagMemoryHandlers[tag.TransponderType].WriteBankBlocks(tag, memoryBank, start, length, data);
                    writeSucceeded = true;

                }
                catch (Exception ex)
                {
                    e = ex;
                    attemptsToWrite++;
                }
                if (memoryBank != EpcMemoryBank.EPC)
                {
                    TagSeen(tag);
                }
            } while (attemptsToWrite <= retries && !writeSucceeded);
            // Cleared before the rethrow, so a failed write does not block later reads.
            memoryWriteInProgress = false;
            if (!writeSucceeded)
            {
                _logger.Debug("Max number of retries reached");
                throw e;
            }
        }

        public Byte[] ReadMemory(IDataModelTag tag, EpcMemoryBank memoryBank, int start, int length)
        {
            return ReadMemory(tag, memoryBank, start, length, 0);
        }

        /// <summary>
        /// A successful attempt returns straight from inside the try. Otherwise the loop ends after
        /// retries + 1 failed attempts and the last exception is rethrown.
        /// </summary>
        public Byte[] ReadMemory(IDataModelTag tag, EpcMemoryBank memoryBank, int start, int length, ushort retries)
        {
            if (!TagMemoryHandlers.ContainsKey(tag.TransponderType))
            {
                throw new Exception("The transponder type " + tag.TransponderType + " has no valid tag memory handler!");
            }
            // Unlike WriteMemory, TagSeen runs for every bank: before the first attempt, after a
            // success, and after each failure.
            TagSeen(tag);
            Exception exc = null;
            ushort attemptsToRead = 0;
            bool readSucceeded = false;
            this.memoryReadInProgress = true;
            do
            {
                _logger.Debug("Starting read worker delegate");
                try
                {
                    if (memoryWriteInProgress)
                    {
                        throw new DeviceException("You must not read from a tag while memory is being written to!");
                    }
                    Byte[] result = TagMemoryHandlers[tag.TransponderType].ReadBankBlocks(tag, memoryBank, start, length);
                    // The flag is cleared before returning so a following WriteMemory is not
                    // rejected.
                    memoryReadInProgress = false;
                    TagSeen(tag);
                    return result;
                }
                catch (Exception ex)
                {
                    exc = ex;
                    attemptsToRead++;
                }
                TagSeen(tag);
            } while (attemptsToRead <= retries && !readSucceeded);
            memoryReadInProgress = false;
            if (!readSucceeded)
            {
                _logger.Debug("Max number of retries reached");
                throw exc;
            }
            return null;

        }


        protected void StoreDatamodelFields(IDataModelTag tag)
        {
            StoreDatamodelFields(tag, Mapper, null);
        }
        
        protected void StoreDatamodelFields(IDataModelTag tag, EpcSelectionMask selectionMask)
        {
            StoreDatamodelFields(tag, Mapper, selectionMask);
        }

        protected void StoreDatamodelFields(IDataModelTag tag, DoTMapper currentMapper)
        {
            StoreDatamodelFields(tag, currentMapper, null);
        }

        /// <summary>
        /// The tag's own data model takes precedence and the reader's model is the fallback. An
        /// empty model returns before any connection check or memory access.
        /// </summary>
        protected void StoreDatamodelFields(IDataModelTag tag, DoTMapper currentMapper, EpcSelectionMask selectionMask)
        {
            IDataModel currentDatamodel = tag.DataModel;
            if (currentDatamodel == null)
            {
                currentDatamodel = DataModel;
            }
            if (currentDatamodel == null)
            {
                throw new RfidDeviceException("No datamodel defined");
            }
            if (currentDatamodel.Variables.Count == 0)
                return;

            // The connection is checked only after the empty-model check, so storing an empty
            // model does not need a connection.
            AssertConnected();

            TagMemoryHandler memoryHandler;
            // TryGetValue leaves the handler null for an unregistered type, which turns into an
            // RfidDeviceException below instead of a KeyNotFoundException.
            TagMemoryHandlers.TryGetValue(tag.TransponderType, out memoryHandler);

            if (memoryHandler == null)
                throw new RfidDeviceException("No memory handler defined for transponder type: " + tag.TransponderType);

            try {
                // Locking the mapper instance serialises all field reads and writes that share it.
                lock (currentMapper) {
                    // A tag created by this reader writes only its dirty fields. A tag from
                    // another device writes every writeable field, since its memory on this reader
                    // is not known to match.
                    currentMapper.WriteFields(memoryHandler, tag, tag.Device == this ? tag.Fields.GetDirtyFields() : tag.Fields.GetWriteableFields());
                }
                // Dirty flags are cleared only after WriteFields returns. On a DeviceException
                // they stay set, and the exception is logged as a warning and rethrown.
                tag.Fields.SetDirtyFlags(false);
            } catch (DeviceException e) {
                _logger.Warn(e);
                throw;
            }
        }

        protected void LoadDatamodelFields(IDataModelTag tag)
        {
            LoadDatamodelFields(tag, Mapper);
        }


        /// <summary>
        /// Mirrors the store path, but reads every field and then clears the dirty flags so freshly
        /// loaded values do not count as changes.
        /// </summary>
        private void LoadDatamodelFields(IDataModelTag tag, DoTMapper currentMapper)
        {

            IDataModel currentDatamodel = tag.DataModel;
            if (currentDatamodel == null)
            {
                currentDatamodel = DataModel;
            }
            if (currentDatamodel == null)
            {
                throw new RfidDeviceException("No datamodel defined");
            }
            if (currentDatamodel.Variables.Count == 0)
                return;

            AssertConnected();

            TagMemoryHandler memoryHandler;
            TagMemoryHandlers.TryGetValue(tag.TransponderType, out memoryHandler);

            if (memoryHandler == null)
                throw new RfidDeviceException("No memory handler defined for transponder type: " + tag.TransponderType);

            lock (currentMapper)
            {
                currentMapper.ReadAllFields(memoryHandler, tag);
            }
            tag.Fields.SetDirtyFlags(false);
            
        }

        /// <summary> Registers the handler which will be used to read/write the tag's memory for the given transponder type.</summary>
        /// <param name="transponderType">The transponder type.</param>
        /// <param name="handler">The handler to use for the transponder type.</param>
        protected void RegisterTagMemoryHandler(ETransponderType transponderType, TagMemoryHandler handler)
        {
            // The indexer replaces any handler already registered for the same type.
            TagMemoryHandlers[transponderType] = handler;
        }

        #endregion

        #region Store fields
        protected override void StoreImpl(ITag tag)
        {
            // Tags that are not IDataModelTag are skipped without error.
            if (tag is IDataModelTag)
            {
                StoreDatamodelFields((IDataModelTag)tag);
            }
        }
        protected override void StoreImpl(ITag tag, EpcSelectionMask selectionMask)
        {
            IDataModelTag dmTag = tag as IDataModelTag;
            if (dmTag != null) {
                StoreDatamodelFields(dmTag, selectionMask);
            }
        }
        #endregion

        #region CreateTagImpl
        protected ITag CreateTagImpl(Type customTagType, ETransponderType transponderType, IIdentifier identifier, IDataModel dataModel)
        {
            ITag tag = base.CreateTagImpl(customTagType, transponderType, identifier);
            // Fields are loaded only when the tag supports a data model and a model was given;
            // otherwise the tag is returned as the base created it.
            if (tag is IDataModelTag && dataModel != null)
            {
                IDataModelTag dmTag = tag as IDataModelTag;
                dmTag.DataModel = dataModel;
                try
                {
                    LoadDatamodelFields(dmTag);
                }
                catch(DeviceTagActionException tagActionEx)
                {
                    _logger.Info("Failed to read variables from tag having Identifier '" + identifier.ToString() + "'.", tagActionEx);
                }
                catch (DeviceException ex)
                {
                    _logger.Info("Failed to read variables from tag having Identifier '" + identifier.ToString() + "'.", ex);
                    tag = null;
                }
            }
            return tag;
        }
        #endregion

        #region Events handling
        /// <summary>
        /// Virtual so subclasses can extend it; the DataModel setter calls it on every assignment,
        /// including during InitImpl.
        /// </summary>
        protected virtual void OnDataModelChanged(DataModelChangedEventArgs eventArgs)
        {
            EventsHelper.SyncEvent(this, DataModelChanged, eventArgs);
        }
        #endregion
    }
}
