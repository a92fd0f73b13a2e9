/*
 * Declares the enumerations for value encodings, variable kinds and byte order, plus the data
 * model interface exposing a name, variable lists, byte order, base offset and size.
 */
namespace Connect.Core.DataModel
{
    using System.Collections.Generic;

    public enum NativeDataType
    {
        String,
        String4Bit,
        String6Bit,
        ByteArray,

        UInt8,
        UInt16,
        UInt32,
        UInt64,
        DateTime,
        Date,
        Boolean,

        Float,
        Double,

        AFI,
        DSFI,
        Reserved,
        Epc,
        Epc_dot,
        TID
    }

    public enum DataModelVariableType
    {
        UserMemory,
        TagMemory,
        Optical
    }

    public enum ModelByteOrder
    {
        LittleEndian,
        BigEndian
    }

    public interface IDataModel
    {
        string Name { get; set; }

        /// <summary>
        /// Lists have getters only, so they can't be replaced through this interface, but their
        /// contents stay changeable because List&lt;T&gt; is mutable.
        /// </summary>
        List<DataModelVariable> Variables { get; }

        List<DataModelVariable> UserMemoryVariables { get; }

        List<DataModelVariable> OpticalVariables { get; }

        ModelByteOrder ByteOrder { get; }

        // BaseOffset is added to the reference address when performing a tag access
        int BaseOffset { get; }

        int Size { get; }
    }
}
