/*
 * Holds one tag as a device saw it: its transponder type, current identifier, a cloned original
 * identifier and the device, plus an optional data model from which a FieldCollection is built
 * each time the model is set.
 */
using Connect.Core.DataModel;
using Connect.Core.Devices;

namespace Connect.Core.Tag
{
    /// <summary>
    /// A tag seen by a device; setting its DataModel builds its Fields from the model's variables.
    /// </summary>
    public class DataModelTag : IDataModelTag
    {
        private IDataModel _dataModel;

        public DataModelTag(ETransponderType transponderType, IIdentifier identifier, IDevice device)
        {
            TransponderType = transponderType;
            Identifier = identifier;
            // Clone gives a separate object, so setters later used on Identifier, such as an Epc's
            // HexValue, leave OriginalIdentifier as first seen.
            OriginalIdentifier = (IIdentifier)identifier.Clone();
            Device = device;
        }

        public ETransponderType TransponderType { get; private set; }

        public IIdentifier Identifier { get; private set; }

        public IIdentifier OriginalIdentifier { get; private set; }

        public IDevice Device { get; private set; }

        public IDataModel DataModel
        {
            get { return _dataModel; }
            set
            {
                _dataModel = value;
                // Null clears Fields; any other model, even the same one set again, gets a new
                // FieldCollection.
                Fields = value == null ? null : new FieldCollection(value);
            }
        }

        public FieldCollection Fields { get; private set; }

        public override string ToString()
        {
            return Identifier.ToString();
        }
    }
}
