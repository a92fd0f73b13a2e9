using System;
using System.Collections.Generic;
using System.Linq;
using Connect.Core.Tag;
using System.Xml.Serialization;

namespace Connect.Core.DataModel
{
    /// <summary>
    /// This represents an addressable memory of tag IC. Here, a tag IC can be represented as different types.
    /// A user does not have to know which sensor application needs which datamodel.
    /// 
    /// Regarding endianess: Configurations can config datamodels to be read/written in a given byte order
    /// via byteOrder attribute.
    /// </summary>
    public class DataModel : IDataModel
    {
        /// <summary>
        /// this variable controls the size step of the datamodel. The size of a datamodel
        /// is always rounded up to a multiple of it.
        /// </summary>
        public readonly static int ResizingStep = 2;
        /// <summary>
        /// this describes the byte offset at which the variables of the datamodel start. <see cref="BaseOffset"/>
        /// </summary>
        private int _baseOffset = 0;

        /// <summary>
        /// this dedicates the allocated size of the datamodel memory in bytes, starting from **Offset** to **Offset + Size**.
        /// A negative value means that the size is calculated from the variables on first access.
        /// </summary>
        private int _size = -1;

        /// <summary>
        /// sole constructor of datamodel, resets *empty* to instanciate a new "empty datamodel"
        /// typed object.
        /// </summary>
        public DataModel()
        {
            this.Empty = new EmptyDataModel();
            // Memory access blocks default to the same step that sizes are rounded to.
            this.BlockSize = DataModel.ResizingStep;
        }

        
        /// <summary>
        /// readonly instance of *empty datamodel*
        /// </summary>
        [XmlIgnore]
        public EmptyDataModel Empty { get; private set; }
        
        /// <summary>
        /// symbolic representative name for a datamodel of series of variables.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// all variables under the scope a datamodel without memorybank flag.
        /// see <see cref="Connect.Core.Tag.EpcMemoryBank"/>
        /// </summary>
        public List<DataModelVariable> Variables { get; set; }

        /// <summary>
        /// Variables of optical type.
        /// </summary>
        [XmlIgnore]
        public List<DataModelVariable> OpticalVariables {
            get
            {
                // A null Variables list throws here. Each call builds a new list, so adding to the
                // result doesn't change Variables.
                if (this.Variables.Any())
                    return this.Variables.Where(v => v.DataModelVariableType == DataModelVariableType.Optical).ToList();
                else
                    return new List<DataModelVariable>();
            }
        }

        /// <summary>
        /// Variables with user memory writeable attribute.
        /// </summary>
        [XmlIgnore]
        public List<DataModelVariable> UserMemoryVariables
        {
            get
            {
                if (this.Variables.Any())
                    return this.Variables.Where(v => v.DataModelVariableType == DataModelVariableType.UserMemory).ToList();
                else
                    return new List<DataModelVariable>();
            }
        }


        /// <summary>
        /// all writeable, non optical variables of exactly the base type <see cref="DataModelVariable"/>.
        /// variables of derived types are excluded.
        /// </summary>
        [XmlIgnore]
        public List<DataModelVariable> WriteVariables {
            get
            {
                // The exact type check leaves out subclasses of DataModelVariable even when they
                // are writable.
                if (this.Variables.Any())
                    return this.Variables.Where(v => v.DataModelVariableType != DataModelVariableType.Optical && v.CanWrite == true && v.GetType() == typeof(DataModelVariable)).ToList();
                else
                    return new List<DataModelVariable>();
            }
        }

        /// <summary>
        /// this reflects the endianess attribute within memory structure.
        /// </summary>
        public ModelByteOrder ByteOrder{ get; set;}

        /// <summary>
        /// describes the base offset of the datamodel.
        /// Offset is *startpoint* of **all** configured variables belonging to this datamodel.
        /// </summary>
        public int BaseOffset
        {
            get
            {
                return _baseOffset;
            }
            set
            {
                // Only raising the offset is checked. Lowering it, or setting the same value,
                // never throws.
                int delta = value - this._baseOffset;

                // if the offset is going to be increased ..
                if (delta > 0)
                {
                    // the variables must still fit into the size of the data model
                    if ((this.VariablesSize + value) > this.Size)
                        throw new DataModelException("Data model offset can't be raised, because size of datamodel would be exceeded.");
 
                }
                
                // if new and existing offset differ ..
                if (delta != 0)
                
                    this._baseOffset = value;

            }
        }

        /// <summary>
        /// see epcmemory banks <see cref="Connect.Core.Tag.EpcMemoryBank"/>
        /// </summary>
        public EpcMemoryBank MemoryBank { get; set; }

        /// <summary>
        /// the block size used for memory access, defaults to <see cref="ResizingStep"/>.
        /// </summary>
        /// <value>
        /// The size of the block.
        /// </value>
        public int BlockSize{ get; set; }

        /// <summary>
        /// the allocated size of a datamodel or rather then variables within 
        /// a datamodel.
        /// </summary>
        public int Size
        {
            get
            {
                if (this._size >= 0)
                    return this._size;
                
                // The size is computed only while the cached value is negative, then stored. Later
                // changes to variables or base offset don't change it unless Size is set negative
                // again.
                this._size = this.HighestUsedByte;
                // round up to a multiple of the resizing step.
                this._size += (this._size % DataModel.ResizingStep == 0) ? 0 :
                                (DataModel.ResizingStep - (this._size % DataModel.ResizingStep));

                return this._size;
            }
            set
            {
                this._size = value;
            }
        }

        public int HighestUsedByte
        {
            get
            {
                int highestUsedByte = 0;
                foreach (DataModelVariable variable in this.WriteVariables)
                {
                    // The furthest end of any variable counts, whatever the list order. With
                    // (offset 2, length 4) then (offset 0, length 4) the result is 6.
                    highestUsedByte = Math.Max(highestUsedByte, variable.Offset + variable.LengthBytes);
                }
                // Base offset is added once at the end, so with no write variables the result is
                // just the base offset.
                return highestUsedByte + this._baseOffset;
            }
        }

        public int VariablesSize
        {
            get
            {
                int variablesSize = 0;
                // Unlike HighestUsedByte, this sums the lengths of all remaining variables,
                // optical ones included, regardless of offsets.
                foreach (DataModelVariable variable in this.Variables)
                {
                    // Null entries and fixed tag memory types (AFI, DSFI, Reserved, TID, Epc,
                    // Epc_dot) take no room, so they are not counted.
                    if (variable != null && 
                        variable.NativeDataType != NativeDataType.AFI &&
                        variable.NativeDataType != NativeDataType.DSFI &&
                        variable.NativeDataType != NativeDataType.Reserved &&
                        variable.NativeDataType != NativeDataType.TID &&
                        variable.NativeDataType != NativeDataType.Epc &&
                        variable.NativeDataType != NativeDataType.Epc_dot)
                    {
                            variablesSize += variable.LengthBytes;
                    }
                }
                return variablesSize;
            }
        }

        public int BytesLeft
        {
            get 
            { 
                // Nothing clamps this, so it goes negative when the variables plus offset exceed
                // the size. For example, Size 10, offset 2 and variables of 6 bytes leave 2.
                return (this.Size - this._baseOffset - this.VariablesSize); 
            }
        }

        public DataModel Clone()
        {
            DataModel clone = new DataModel();

            // I don't like that .Clone() on string, but it won't compile ...
            char[] cloneName = new char[this.Name.Length];
            this.Name.CopyTo(0, cloneName, 0, this.Name.Length);
            clone.Name = new string(cloneName);

            // The cached size is not copied, so the clone works out its size from its variables on
            // first access.
            clone._baseOffset = this._baseOffset;
            clone.BlockSize = this.BlockSize;
            clone.ByteOrder = this.ByteOrder;

            // Each variable is cloned, so changing the copy's variables leaves this model
            // untouched. A null Name or Variables list throws here.
            clone.Variables = new List<DataModelVariable>();
            foreach (DataModelVariable variable in this.Variables)
            {
                clone.Variables.Add(variable.Clone() as DataModelVariable);
            }

            return clone;
        }

        /// <summary>
        /// Users variable can never be one of these types..
        /// </summary>
        /// <param name="nativeDataType">the native data type to check</param>
        /// <returns>true, if the type belongs to the tag memory</returns>
        public static bool IsTagMemoryVariable(NativeDataType nativeDataType)
        {
            // Epc is not in this set, while VariablesSize excludes it, so the two checks differ
            // for Epc.
            return (nativeDataType == NativeDataType.AFI ||
                nativeDataType == NativeDataType.DSFI ||
                nativeDataType == NativeDataType.Reserved ||
                nativeDataType == NativeDataType.Epc_dot ||
                nativeDataType == NativeDataType.TID);
        }

    }
}
