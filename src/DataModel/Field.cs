namespace Connect.Core.DataModel
{
    /// <summary>
    /// Class to create <see cref="FieldCollection"/>, that can be assigned
    /// to properties of <see cref="Connect.Core.Drivers.ReadWriteParameters"/> or
    /// <see cref="Connect.Core.Drivers.WriteParameters"/>.
    /// </summary>
    public class Field
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public Field(DataModelVariable dataModelVariable)
        {
            this.DataModelVariable = dataModelVariable;
            // The field starts with the default value itself, not a copy, and Dirty starts false
            // because the setter is bypassed.
            _objectValue = dataModelVariable.DefaultValue;
        }

        /// <summary>
        /// Is this Field part of an operation?
        /// </summary>
        public bool Dirty
        {
            get;
            set;
        }

        /// <summary>
        /// Internal backing object.
        /// </summary>
        private object _objectValue;

        /// <summary>
        /// The field value to be transmitted.
        /// </summary>
        public object Value
        {
            get
            {
                return _objectValue;
            }
            set
            {
                // Any assignment marks the field, even the same value or null; only an explicit
                // Dirty = false clears it.
                this.Dirty = true;

                _objectValue = value;
            }
        }

        /// <summary>
        /// The field meta information. See <see cref="DataModelVariable"/> for details.
        /// </summary>
        public DataModelVariable DataModelVariable
        {
            get;
            private set;
        }
    }
}
