using System.Collections.Generic;

namespace Connect.Core.DataModel
{
    /// <summary>
    /// To be used as the initial layout if none is given.
    /// </summary>
    public class EmptyDataModel : IDataModel
    {
        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        public EmptyDataModel()
        {
            // Variables starts empty and its setter is private, so every list view of this model
            // starts empty.
            this.Variables = new List<DataModelVariable>();
        }

        #endregion

        #region IDataModel

        /// <summary>
        /// See <see cref="IDataModel.Name"/>.
        /// </summary>
        public string Name
        {
            get
            {
                // The name is fixed; assignments to Name are ignored so the interface setter is
                // satisfied.
                return "EmptyDataModel";
            }
            set { }
        }

        /// <summary>
        /// See <see cref="IDataModel.Variables"/>.
        /// </summary>
        public List<DataModelVariable> Variables
        {
            get;
            private set;
        }

        /// <summary>
        /// See <see cref="IDataModel.WriteVariables"/>.
        /// </summary>
        public List<DataModelVariable> WriteVariables
        {
            get
            {
                // Write, user memory and optical views all return the same list instance, so a
                // change through one shows in all.
                return this.Variables;
            }
        }

        /// <summary>
        /// See <see cref="IDataModel.ByteOrder"/>.
        /// </summary>
        public ModelByteOrder ByteOrder
        {
            get
            {
                // The fixed layout values below describe a zero-size model at offset 0.
                return ModelByteOrder.LittleEndian;
            }
        }

        /// <summary>
        /// See <see cref="IDataModel.BaseOffset"/>.
        /// </summary>
        public int BaseOffset
        {
            get
            {
                return 0;
            }
        }

        /// <summary>
        /// See <see cref="IDataModel.Size"/>.
        /// </summary>
        public int Size
        {
            get
            {
                return 0;
            }
        }

        /// <summary>
        /// See <see cref="IDataModel.UserMemoryVariables"/>.
        /// </summary>
        public List<DataModelVariable> UserMemoryVariables 
        {
            get
            {
                return this.Variables;
            }
        }

        /// <summary>
        /// See <see cref="IDataModel.OpticalVariables"/>.
        /// </summary>
        public List<DataModelVariable> OpticalVariables 
        {
            get
            {
                return this.Variables;
            }
        }

        #endregion
    }
}
