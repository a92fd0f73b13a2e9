/*
 * Describes one variable of a data model, meaning where it sits in tag memory, how it is encoded
 * and what value it starts with, and derives its CLR type, its size in bytes and its page layout
 * from those settings. Assigning NativeDataType drives the rest: MapType picks the CLR type,
 * MapDefault builds a default value if none is set, and CalculateLength caches the byte size.
 * Assigning Length recomputes that cached size for the current native type, so the two properties
 * may be set in either order. The page methods combine Offset with a caller-supplied base offset
 * and block size to find which memory pages the variable touches and how many bytes of them lie
 * outside it.
 */
using Connect.Tools;
using System;
using System.Globalization;
using System.Xml.Serialization;

namespace Connect.Core.DataModel
{
    /// <summary>
    /// Variable parameters of <see cref="IDataModel"/>
    /// </summary>
    public class DataModelVariable
    {
        /// <summary>
        /// Variable name.
        /// </summary>
        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// <see cref="Type"/> of the instance, which is stored in the variable.
        /// </summary>
        [XmlIgnore]
        public Type VariableType
        {
            get;
            // Only the NativeDataType setter assigns this, and XmlIgnore keeps it out of XML
            // serialization, so after deserialization it comes back once NativeDataType is
            // assigned.
            private set;
        }

        /// <summary>
        /// The <see cref="System.Object"/> value initialized with the variable.
        /// </summary>
        public Object DefaultValue
        {
            get;
            set;
        }

        /// <summary>
        /// Write permission. This flag is only evalulated for variables within the user memory.
        /// </summary>
        public bool CanWrite
        {
            get;
            set;
        }

        /// <summary>
        /// Indicates user or optical variable.
        /// </summary>
        public DataModelVariableType DataModelVariableType
        {
            get;
            set;
        }

        /// <summary>
        /// Backing store read by MapDefault for the Date and DateTime cases, which share one CLR
        /// type and can only be told apart by this native type.
        /// </summary>
        private NativeDataType _nativeDataType;
        /// <summary>
        /// <see cref="NativeDataType"/> of this variable
        /// </summary>
        public NativeDataType NativeDataType
        {
            get
            {
                return _nativeDataType;
            }
            set
            {
                // Must be stored before MapDefault runs, because MapDefault branches on this field
                // for Date, DateTime and the fixed-size byte array types.
                _nativeDataType = value;
                this.VariableType = MapType(value);

                // A default already present, for example one set before the native type, is kept
                // as it is and is not converted to the new VariableType.
                if (this.DefaultValue == null)
                {
                    this.DefaultValue = MapDefault(this.VariableType, String.Empty);
                }

                // calculate length in bytes
                _lengthBytes = CalculateLength(_nativeDataType);
            }
        }

        /// <summary>
        /// The variable size in bytes, calculated from field length and <see cref="NativeDataType"/>.
        /// </summary>
        [XmlIgnore]
        public int LengthBytes
        {
            get
            {
                // Guarantees a size of at least one byte, so a String or ByteArray with Length 0
                // still counts as one byte when the page methods compute its span.
                if (_lengthBytes <= 0)
                {
                    return 1;
                }
                else
                {
                    return _lengthBytes;
                }
            }
        }

        private int _length;
        /// <summary>
        /// Cached result of CalculateLength, refreshed by both the Length and NativeDataType
        /// setters and read through LengthBytes.
        /// </summary>
        private int _lengthBytes;
        /// <summary>
        /// <para>
        /// Length is the nativeDataType dependend variable size!
        /// </para>
        /// <para>
        /// Length is the actual byte count for 
        /// </para>
        /// <para>
        /// * <see cref="NativeDataType.UInt8"/><br />
        /// * <see cref="NativeDataType.UInt16"/><br />
        /// * <see cref="NativeDataType.UInt32"/><br />
        /// * <see cref="NativeDataType.UInt64"/><br />
        /// * <see cref="NativeDataType.Double"/><br />
        /// * <see cref="NativeDataType.Float"/><br />
        /// * <see cref="NativeDataType.Date"/><br />
        /// * <see cref="NativeDataType.DateTime"/><br />
        /// * <see cref="NativeDataType.Boolean"/><br />
        /// * <see cref="NativeDataType.AFI"/><br />
        /// * <see cref="NativeDataType.DSFI"/><br />
        /// * <see cref="NativeDataType.Reserved"/><br />
        /// </para>
        /// <para>
        /// In case of the <see cref="NativeDataType.String"/> this means the maximum char count possible.
        /// </para>
        /// <para>
        /// In case of <see cref="NativeDataType.ByteArray"/>, it means the byte count of the whole array.
        /// </para>
        /// <para>
        /// In case of <see cref="NativeDataType.Epc"/>, <see cref="NativeDataType.Epc_dot"/>, <see cref="NativeDataType.TID"/>
        /// Length can be 0 to have Connect figure out the length by itself.
        /// </para>
        /// </summary>
        public int Length
        {
            get
            {
                return _length;
            }
            set
            {
                _length = value;
                // Recomputed here so that LengthBytes follows a Length change without
                // NativeDataType being assigned again.
                _lengthBytes = CalculateLength(_nativeDataType);
            }
        }

        /// <summary>
        /// The 0-based byte offset.
        /// </summary>
        public int Offset
        {
            get;
            set;
        }

        /// <summary>
        /// Internal index for indexing.
        /// </summary>
        protected internal int Index
        {
            get;
            set;
        }

        /// <summary>
        /// Index of the first page covered by this variable.
        /// </summary>
        public int FirstPage(int baseOffset, int blockSize)
        { 
            // Integer division of the absolute start address by the page size, assuming a positive
            // blockSize. Example: Offset 5, baseOffset 4, blockSize 4 gives 9 / 4 = page 2.
            return (this.Offset + baseOffset) / blockSize;
        }

        /// <summary>
        /// Index of the last page covered by this variable.
        /// </summary>
        public int LastPage(int baseOffset, int blockSize)
        {
            // Uses the address of the last occupied byte. Example: Offset 5, baseOffset 4,
            // LengthBytes 6 gives (6 + 5 - 1 + 4) / 4 = 14 / 4 = page 3.
            return (this.LengthBytes + this.Offset - 1 + baseOffset) / blockSize;
        }

        /// <summary>
        /// Number of unused bytes in the first page before this variable.
        /// </summary>
        public int FirstPageWaste(int baseOffset, int blockSize)
        {
            // Bytes of the first page that come before the start address. With the numbers above,
            // 9 % 4 = 1, so byte 8 of page 2 is unused.
            return (baseOffset + this.Offset) % blockSize;
        }

        /// <summary>
        /// Number of unused bytes in the last page after this variable.
        /// </summary>
        public int LastPageWaste(int baseOffset, int blockSize)
        {
            // One past the last occupied byte. With the numbers above, 5 + 4 + 6 = 15.
            int endaddr = this.Offset + baseOffset + this.LengthBytes;
            // Distance from that end to the end of the last page: (3 + 1) * 4 - 15 = 1, so byte 15
            // of page 3 is unused.
            return (this.LastPage(baseOffset, blockSize) + 1) * blockSize - endaddr;
        }

        public object Clone()
        {
            // A shallow copy: fields are duplicated, but a reference-type DefaultValue such as a
            // byte array is shared with the original.
            return MemberwiseClone();
        }

        public override string ToString()
        {
            // Shows the configured Length, not the computed LengthBytes.
            return String.Format("{0}: {1}, {2}, {3}", this.Name, this.DataModelVariableType, this._nativeDataType, this.Length);
        }

        /// <summary>
        /// Calculate the variable size in bytes.
        /// </summary>
        private int CalculateLength(NativeDataType nativeDataType)
        {
            // Stays 0 for any native type without a case below, and LengthBytes then reports 1.
            int lengthBytes = 0;

            switch (nativeDataType)
            {
                case NativeDataType.Boolean:
                    {
                        lengthBytes = 1;
                        break;
                    }

                case NativeDataType.Date:
                case NativeDataType.DateTime:
                    {
                        lengthBytes = 4;
                        break;
                    }

                case NativeDataType.String:
                    {
                        // For String, Length is taken as one byte per character.
                        lengthBytes = _length;
                        break;
                    }
                case NativeDataType.String4Bit:
                    {
                        // Two 4-bit characters per byte, rounded up. Example: Length 5 gives 5 / 2
                        // = 2, plus 1 for the odd remainder, so 3 bytes.
                        lengthBytes = this._length / 2;
                        if (this._length % 2 > 0)
                        {
                            lengthBytes++;
                        }

                        break;
                    }
                case NativeDataType.String6Bit:
                    {
                        // Each character takes 6 bits, that is 0.75 bytes, rounded up. Example:
                        // Length 5 gives (int)3.75 = 3, and 5 % 4 = 1 adds one, so 4 bytes. Length
                        // 4 gives exactly 3.
                        lengthBytes = (int)(_length * 0.75);
                        if (this._length % 4 > 0)
                        {
                            lengthBytes++;
                        }

                        break;
                    }

                case NativeDataType.ByteArray:
                    {
                        lengthBytes = _length;
                        break;
                    }

                case NativeDataType.UInt8:
                    {
                        lengthBytes = 1;
                        break;
                    }
                case NativeDataType.UInt16:
                    {
                        lengthBytes = 2;
                        break;
                    }
                case NativeDataType.UInt32:
                    {
                        lengthBytes = 4;
                        break;
                    }
                case NativeDataType.UInt64:
                    {
                        lengthBytes = 8;
                        break;
                    }
                case NativeDataType.Float:
                    {
                        lengthBytes = 4;
                        break;
                    }
                case NativeDataType.Double:
                    {
                        lengthBytes = 8;
                        break;
                    }
                case NativeDataType.AFI:
                    {
                        lengthBytes = 1;
                        break;
                    }
                case NativeDataType.DSFI:
                    {
                        lengthBytes = 1;
                        break;
                    }
                case NativeDataType.Reserved:
                    {
                        lengthBytes = 8;
                        break;
                    }

                case NativeDataType.Epc:
                    {
                        // A Length of 0 selects a 12-byte EPC size. Any other Length is used as
                        // the byte count.
                        lengthBytes = _length == 0 ? 12 : _length;
                        break;
                    }
                case NativeDataType.Epc_dot:
                    {
                        lengthBytes = _length == 0 ? 12 : _length;
                        break;
                    }
                case NativeDataType.TID:
                    {
                        // A Length of 0 selects an 8-byte TID size.
                        lengthBytes =  _length == 0 ? 8 : _length;
                        break;
                    }
            }

            return lengthBytes;
        }

        /// <summary>
        /// Use mapping to get <see cref="System.Type"/> compatible to given <see cref="NativeDataType"/>.
        /// </summary>
        private Type MapType(NativeDataType nativeDataType)
        {
            switch (nativeDataType)
            {
                case NativeDataType.String:
                    {
                        return typeof(System.String);
                    }
                case NativeDataType.String4Bit:
                    {
                        return typeof(System.String);
                    }
                case NativeDataType.String6Bit:
                    {
                        return typeof(System.String);
                    }

                case NativeDataType.ByteArray:
                    {
                        return typeof(System.Byte[]);
                    }

                case NativeDataType.UInt8:
                    {
                        return typeof(System.Byte);
                    }
                case NativeDataType.UInt16:
                    {
                        return typeof(System.UInt16);
                    }
                case NativeDataType.UInt32:
                    {
                        return typeof(System.UInt32);
                    }
                case NativeDataType.UInt64:
                    {
                        return typeof(System.UInt64);
                    }
                case NativeDataType.Float:
                    {
                        return typeof(System.Single);
                    }
                case NativeDataType.Double:
                    {
                        return typeof(System.Double);
                    }
                case NativeDataType.Date:
                    {
                        return typeof(System.DateTime);
                    }
                case NativeDataType.DateTime:
                    {
                        return typeof(System.DateTime);
                    }
                case NativeDataType.Boolean:
                    {
                        return typeof(System.Boolean);
                    }
                case NativeDataType.AFI:
                    {
                        return typeof(System.Byte);
                    }
                case NativeDataType.DSFI:
                    {
                        return typeof(System.Byte);
                    }
                case NativeDataType.Reserved:
                    {
                        return typeof(System.Byte[]);
                    }

                case NativeDataType.Epc:
                    {
                        return typeof(System.Byte[]);
                    }
                case NativeDataType.Epc_dot:
                    {
                        return typeof(System.Byte[]);
                    }
                case NativeDataType.TID:
                    {
                        return typeof(System.Byte[]);
                    }
            }

            // Reached for native types with no case above. The result is stored as VariableType.
            return null;
        }

        /// <summary>
        /// Mapping for string representation of a value to its <see cref="System.Type"/> conform instance.
        /// </summary>
        private object MapDefault(Type type, String defaultString)
        {
            try
            {
                // Only called with String.Empty in this class, so the parsing branches below only
                // run for non-empty callers.
                if (type == typeof(System.String))
                {
                    return defaultString;
                }

                if (type == typeof(System.Byte))
                {
                    // The integer parses use the current culture, while Single and Double below
                    // parse with the invariant culture.
                    return defaultString == String.Empty ? (byte)0 : Byte.Parse(defaultString);
                }
                else if (type == typeof(System.UInt16))
                {
                    return defaultString == String.Empty ? (ushort)0 : UInt16.Parse(defaultString);
                }
                else if (type == typeof(System.UInt32))
                {
                    return defaultString == String.Empty ? 0u : UInt32.Parse(defaultString);
                }
                else if (type == typeof(System.UInt64))
                {
                    return defaultString == String.Empty ? 0ul : UInt64.Parse(defaultString);
                }
                else if (type == typeof(System.Single))
                {
                    return defaultString == String.Empty ? 0f : Single.Parse(defaultString, CultureInfo.InvariantCulture);
                }
                else if (type == typeof(System.Double))
                {
                    return defaultString == String.Empty ? 0d : Double.Parse(defaultString, CultureInfo.InvariantCulture);
                }
                else if (this._nativeDataType == NativeDataType.Date)
                {
                    // Date and DateTime both map to System.DateTime, so the native type chooses
                    // between today's date at midnight and the current time, taken when the setter
                    // runs.
                    return defaultString == String.Empty ? DateTime.Today : DateTime.Parse(defaultString);
                }
                else if (this._nativeDataType == NativeDataType.DateTime)
                {
                    return defaultString == String.Empty ? DateTime.Now : DateTime.Parse(defaultString);
                }

                else if (this._nativeDataType == NativeDataType.Reserved
                    || this._nativeDataType == NativeDataType.Epc
                    || this._nativeDataType == NativeDataType.Epc_dot
                    || this._nativeDataType == NativeDataType.TID)
                {
                    // Refreshes the cached size before the byte-array branch below, so the
                    // zero-filled default for these types gets the fixed size (12 or 8 bytes) when
                    // Length is 0.
                    _lengthBytes = CalculateLength(_nativeDataType);
                }

                // Reached also after the byte-array size refresh above, because that branch does
                // not return.
                if (type == typeof(System.Boolean))
                {
                    return defaultString == String.Empty ? false : Boolean.Parse(defaultString);
                }

                if (type == typeof(System.Byte[]))
                {
                    if (defaultString == String.Empty)
                    {
                        // The default array length is the cached _lengthBytes at the time of the
                        // call, with every element zero.
                        byte[] defaultBytes = new byte[this._lengthBytes];
                        for (int index = 0; index < defaultBytes.Length; index++)
                        {
                            defaultBytes[index] = Byte.Parse("00", NumberStyles.HexNumber);
                        }
                        return defaultBytes;
                    }
                    else
                    {
                        int transformedAmount = 0;
                        // A non-empty string is handed to HexEncoding.GetBytes, and the count of
                        // converted characters is not used.
                        return HexEncoding.GetBytes(defaultString, out transformedAmount);
                    }
                }
            }
            catch (FormatException e)
            {
                // Only FormatException is wrapped. Other exceptions from the parse calls, such as
                // OverflowException for out-of-range numbers, are not caught here.
                throw new DataModelException("Value string representation '" + defaultString + "' can't be transformed to object of type '" + type.FullName + "'.", e);
            }

            // Reached when no branch returned, that is for a type none of the checks above
            // handles.
            throw new DataModelException("No transform mapping to object of type '" + type.FullName + "' defined.");
        }

    }
}
