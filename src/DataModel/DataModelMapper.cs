/*
 * Maps named variables of a data model onto page-aligned byte buffers, and converts their values
 * to and from bytes. The model constructor sorts the user memory variables by Offset, numbers them
 * with Index in that order and rejects overlapping layouts. GetMappingBlocks then groups requested
 * variables into blocks of neighbouring pages and, for writes, lists pages that also hold bytes of
 * other model variables. MapDataToBytes and MapBytesToData place each value at the byte position
 * its MappingVariable gives inside a block buffer, following the model's byte order. All three
 * rely on Variables and Index being set, so they need a model with at least one variable.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Connect.Tools.Logging;

namespace Connect.Core.DataModel
{
    public class DataModelMapper
    {
        /// <summary>
        /// Used only to warn when a Date variable read back holds a digit above 9 or an impossible
        /// date.
        /// </summary>
        private readonly ILog _logger = LogManager.GetLogger(typeof(DataModelMapper));

        /// <summary>
        /// Sets defaults used by both constructors: pages of 4 bytes, and number formatting for
        /// Float and Double strings that reads '.' as the decimal separator whatever the current
        /// culture is. A mapper built with this constructor alone keeps Variables null.
        /// </summary>
        public DataModelMapper()
        {
            BlockSize = 4;
            FormatInfo = new CultureInfo("en-US").NumberFormat;
            FormatInfo.NumberDecimalSeparator = ".";
            FormatInfo.NumberGroupSeparator = "";
            FormatInfo.NumberDecimalDigits = 12;
        }

        /// <summary>
        /// Takes the layout from the model. BaseOffset is the byte address where variable offsets
        /// start, and blockSize is the page size in bytes used in all page arithmetic. Throws
        /// DataModelException when two variables overlap.
        /// </summary>
        public DataModelMapper(IDataModel dataModel, int blockSize)
            : this()
        {
            Baseoffset = dataModel.BaseOffset;
            IsBigEndian = dataModel.ByteOrder == ModelByteOrder.BigEndian;
            BlockSize = blockSize;

            // With no variables the constructor stops here, leaving Variables null and FirstPage
            // and LastPage at 0.
            if (!dataModel.Variables.Any())
            {
                return;
            }

            Variables = dataModel.UserMemoryVariables;
            // Later code relies on this ascending Offset order. Index order then equals address
            // order, so the variable with Index + 1 is the next one in memory.
            Variables.Sort(new DataModelVariableComparer());

            // Index numbers the variables from 0 to Count - 1 in offset order. GetMappingBlocks,
            // RescueLastPage and IsValidLayout find neighbours through it.
            var index = 0;
            foreach (var variable in Variables)
            {
                variable.Index = index;
                index++;
            }

            // Integer division gives the page that holds the first byte: with Baseoffset 10 and
            // blockSize 4, FirstPage is 2.
            FirstPage = Baseoffset/blockSize;
            // The variable's LastPage already counts the base offset, so it is absolute.
            LastPage = Variables.Last().LastPage(Baseoffset, blockSize);

            // The check runs after indexing, because IsValidLayout walks neighbours by Index.
            if (!IsValidLayout())
            {
                throw new DataModelException("Invalid layout, check for page overlaps and conditions variables.");
            }
        }

        /// <summary>
        /// Added to a variable's Offset whenever that offset is compared with page boundaries, so
        /// page numbers are absolute while offsets are relative.
        /// </summary>
        public int Baseoffset { get; private set; }
        /// <summary>
        /// Only ModelByteOrder.BigEndian sets this; every other value is handled as little-endian.
        /// </summary>
        public bool IsBigEndian { get; private set; }
        public int BlockSize { get; private set; }
        /// <summary>
        /// User memory variables sorted by Offset, or null when the model has no variables.
        /// </summary>
        public List<DataModelVariable> Variables { get; private set; }
        /// <summary>
        /// Used only to parse Float and Double values given as strings.
        /// </summary>
        public NumberFormatInfo FormatInfo { get; private set; }

        /// <summary>
        /// Absolute page numbers of the first byte of user memory and of the highest variable's
        /// last page.
        /// </summary>
        public int FirstPage { get; private set; }
        public int LastPage { get; private set; }

        /// <summary>
        /// Builds the page ranges to transfer for the named variables; each element of
        /// variableNameList must be a string, as the foreach casts it. Variables stay in one
        /// MappingBlock while each ends on or after the page before the next one starts, and a gap
        /// of at least one page starts a new block. Pages inside a MappingVariable are relative to
        /// the block's FirstPage, while the block's FirstPage and LastPage are absolute.
        /// RescuePageList exists only when readOnly is false. An empty name list returns an empty
        /// list.
        /// </summary>
        public List<MappingBlock> GetMappingBlocks(IEnumerable variableNameList, bool readOnly)
        {
            var variableListForRead = new List<DataModelVariable>();


            foreach (string variableName in variableNameList)
            {
                // Takes the first variable with exactly this name; an unknown name aborts the
                // whole call, and a name given twice is added twice.
                var dataModelVariable = Variables.FirstOrDefault(v => v.Name == variableName);
                if (dataModelVariable == null)
                {
                    throw new DataModelException("Variable " + variableName + " does not exist in model.");
                }
                variableListForRead.Add(dataModelVariable);
            }

            // Sorting makes neighbours in the loop neighbours in memory, which the page-gap tests
            // below need.
            variableListForRead.Sort(new DataModelVariableComparer());

            List<MappingBlock> mappingBlocks = new List<MappingBlock>();

            // The block being filled. It is added to the result only when a gap or the last
            // variable closes it, so an empty request adds nothing.
            var mappingBlock = new MappingBlock {MappingVariables = new List<MappingVariable>()};

            for (var i = 0; i < variableListForRead.Count; i++)
            {
                var dataModelVariable = variableListForRead[i];
                bool isNotLast = true;
                DataModelVariable nextDataModelVariable;
                // For the last variable, an empty placeholder stands in for the next one;
                // isNotLast keeps it from being used.
                if (i < variableListForRead.Count - 1)
                {
                    nextDataModelVariable = variableListForRead[i + 1];
                }
                else
                {
                    isNotLast = false;
                    nextDataModelVariable = new DataModelVariable();
                }
                
                // FirstPageWaste serves as the byte offset of the variable within its first page;
                // MapDataToBytes adds it to FirstPage*BlockSize to find the variable's first byte
                // in the block buffer.
                var mappingVariable = new MappingVariable {Name = dataModelVariable.Name, FirstPageOffset = dataModelVariable.FirstPageWaste(Baseoffset, BlockSize)};

                // The first variable of a block fixes the block's FirstPage, so its own relative
                // pages start at 0. Example: a variable on absolute pages 5 to 6 gives the block
                // FirstPage 5 and the variable pages 0 to 1.
                if (mappingBlock.MappingVariables.Count == 0)
                {
                    mappingVariable.FirstPage = 0;
                    mappingVariable.LastPage = dataModelVariable.LastPage(Baseoffset, BlockSize) - dataModelVariable.FirstPage(Baseoffset, BlockSize);
                    mappingBlock.FirstPage = dataModelVariable.FirstPage(Baseoffset, BlockSize);

                    if (!readOnly)
                    {
                        // Created once per block, when its first variable is seen; 5 is only the
                        // starting capacity.
                        mappingBlock.RescuePageList = new List<int>(5);
                    }

                    if (!readOnly)
                    {
                        // Page 0 is listed when this variable starts past the page start and the
                        // previous model variable by Index ends inside that page. Example with
                        // Baseoffset 0 and BlockSize 4: this variable is on page 2, and the
                        // previous one has Offset 5 and LengthBytes 4. Since 5 + 4 = 9 > 2*4 = 8,
                        // page 0 is listed.
                        if (dataModelVariable.FirstPageWaste(Baseoffset, BlockSize) > 0)
                        {
                            if (dataModelVariable.Index > 0)
                            {
                                // The neighbour is looked up in Variables by Index, not in the
                                // request, so variables outside the request count too.
                                var previousDmVariable = Variables.FirstOrDefault(v => v.Index == dataModelVariable.Index - 1);
                                if (previousDmVariable != null)
                                {
                                    if (previousDmVariable.Offset + previousDmVariable.LengthBytes + Baseoffset >
                                        dataModelVariable.FirstPage(Baseoffset, BlockSize)*BlockSize)
                                    {
                                        if (!mappingBlock.RescuePageList.Contains(0))
                                        {
                                            mappingBlock.RescuePageList.Add(0);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Later variables get pages relative to the block's FirstPage: with block
                    // FirstPage 5, a variable on pages 6 to 7 becomes 1 to 2.
                    mappingVariable.FirstPage = dataModelVariable.FirstPage(Baseoffset, BlockSize) - mappingBlock.FirstPage;
                    mappingVariable.LastPage = dataModelVariable.LastPage(Baseoffset, BlockSize) - mappingBlock.FirstPage;
                }

                mappingBlock.MappingVariables.Add(mappingVariable);

                if (isNotLast)
                {
                    // The block closes only when at least one whole page lies between this
                    // variable and the next. A last page of 3 and a next first page of 5 give 3 <
                    // 4, which closes it; a next first page of 4 or 3 keeps both in one block.
                    if (dataModelVariable.LastPage(Baseoffset, BlockSize) < nextDataModelVariable.FirstPage(Baseoffset, BlockSize) - 1)
                    {
                        // The closed block's last page may hold the next model variable too.
                        if (!readOnly)
                        {
                            RescueLastPage(dataModelVariable, mappingVariable, mappingBlock);
                        }
                        // The block's LastPage is absolute, unlike the relative pages of its
                        // variables.
                        mappingBlock.LastPage = dataModelVariable.LastPage(Baseoffset, BlockSize);
                        mappingBlocks.Add(mappingBlock);
                        mappingBlock = new MappingBlock {MappingVariables = new List<MappingVariable>()};
                    }
                    // Two requested variables share a page or lie on adjacent pages, but another
                    // model variable lies between them by Index, so the pages holding its bytes
                    // are rescued: the last page of this variable and the first of the next.
                    if (dataModelVariable.LastPage(Baseoffset, BlockSize) >= nextDataModelVariable.FirstPage(Baseoffset, BlockSize) - 1 && dataModelVariable.Index != nextDataModelVariable.Index - 1 && !readOnly)
                    {
                        RescueLastPage(dataModelVariable, mappingVariable, mappingBlock);
                        // This condition excludes the one that closes a block, so the block is
                        // still open and the next variable's first page is made relative to it.
                        var nextFirstPage = nextDataModelVariable.FirstPage(Baseoffset, BlockSize) - mappingBlock.FirstPage;
                        // That page is listed only when the next variable starts past the page
                        // start, since only then can the page hold bytes before it.
                        if (nextDataModelVariable.FirstPageWaste(Baseoffset, BlockSize) > 0 && !mappingBlock.RescuePageList.Contains(nextFirstPage))
                        {
                            mappingBlock.RescuePageList.Add(nextFirstPage);
                        }
                    }
                }
                else
                {
                    // The last requested variable always closes the current block and adds it.
                    mappingBlock.LastPage = dataModelVariable.LastPage(Baseoffset, BlockSize);
                    if (!readOnly)
                    {
                        RescueLastPage(dataModelVariable, mappingVariable, mappingBlock);
                    }

                    mappingBlocks.Add(mappingBlock);
                }
            }

            return mappingBlocks;
        }

        /// <summary>
        /// Adds the variable's relative last page to the block's rescue list when that page also
        /// holds the start of the next model variable by Index. Example with Baseoffset 0 and
        /// BlockSize 4: a variable whose last page is 1 and whose LastPageWaste is above 0 is
        /// followed by a variable at Offset 7. Since 7 &lt; (1 + 1)*4 = 8, page 1 is listed. The
        /// last model variable never adds a page, and a page already listed is not added again.
        /// </summary>
        private void RescueLastPage(DataModelVariable dataModelVariable, MappingVariable mappingVariable, MappingBlock mappingBlock)
        {
            if (dataModelVariable.LastPageWaste(Baseoffset, BlockSize) > 0 && dataModelVariable.Index < Variables.Count - 1)
            {
                var nextDmVariable = Variables.FirstOrDefault(v => v.Index == dataModelVariable.Index + 1);
                if (nextDmVariable != null &&
                    nextDmVariable.Offset + Baseoffset < ((dataModelVariable.LastPage(Baseoffset, BlockSize) + 1)*BlockSize) &&
                    !mappingBlock.RescuePageList.Contains(mappingVariable.LastPage))
                {
                    mappingBlock.RescuePageList.Add(mappingVariable.LastPage);
                }
            }
        }

        /// <summary>
        /// Writes rawValue into buffer in the variable's stored format and returns LengthBytes,
        /// which can exceed the bytes actually written, as for a short string. The buffer is
        /// indexed from the start of the MappingVariable's block. Strings are parsed for Boolean,
        /// the integer types, Float, Double and DateTime. Any other input must be boxed as the
        /// exact target type, because unboxing casts do not convert between numeric types.
        /// </summary>
        public int MapDataToBytes(MappingVariable variable, object rawValue, byte[] buffer)
        {
            var dataModelVariable = Variables.FirstOrDefault(v => v.Name == variable.Name);
            // Byte index in the block buffer: with FirstPage 2, BlockSize 4 and FirstPageOffset 1,
            // the value starts at buffer[9].
            int relativeFirstPageOffset = variable.FirstPage*BlockSize + variable.FirstPageOffset;

            switch (dataModelVariable.NativeDataType)
            {
                case NativeDataType.String:
                {
                    var stringValue = (string) rawValue;
                    var dataLength = dataModelVariable.LengthBytes;
                    int i;
                    // Each char is cut to its low 8 bits, and at most LengthBytes chars are
                    // written.
                    for (i = 0; i < Math.Min(dataModelVariable.LengthBytes, stringValue.Length); i++)
                    {
                        buffer[relativeFirstPageOffset + i] = (byte) stringValue[i];
                    }

                    // A shorter string gets one 0x00 terminator and leaves the rest of the field
                    // untouched; a string that fills the field gets none. Example: LengthBytes 5
                    // and 'abc' write a, b, c and 0x00, and keep byte 4.
                    if (i < dataLength)
                    {
                        buffer[relativeFirstPageOffset + i] = 0x00;
                    }
                    break;
                }
                case NativeDataType.String6Bit:
                {
                    var stringValue = (string) rawValue;
                    const int inGroup = 4;
                    const int outGroup = 3;
                    // Packs four 6-bit characters into three bytes. groups is LengthBytes / 3
                    // rounded up, so LengthBytes 4 gives 2 groups, 8 characters and 6 packed
                    // bytes, of which only the first 4 are copied out. Shorter strings are padded
                    // with spaces, and characters past groups*4 are ignored.
                    int groups = (dataModelVariable.LengthBytes - 1)/outGroup + 1;
                    int stringLength = groups*inGroup;

                    stringValue = stringValue.PadRight(stringLength, ' ');
                    var padded = new byte[groups*outGroup];

                    for (var i = 0; i < groups; i++)
                    {
                        const sbyte mask = 0x3F;

                        for (var j = 0; j < inGroup; j++)
                        {
                            // Only ' ' to '_' are allowed. Masking with 0x3F maps ' ' to '?' onto
                            // 0x20 to 0x3F and '@' to '_' onto 0x00 to 0x1F, which MapBytesToData
                            // reverses.
                            if (stringValue[(inGroup*i) + j] > '_' || stringValue[(inGroup*i) + j] < ' ')
                            {
                                throw new DataModelException("Illegal character '" + stringValue[(inGroup*i) + j] + "' in string6bit.");
                            }
                        }

                        var block0 = (byte) (((byte) stringValue[(inGroup*i) + 0] & mask));
                        var block1 = (byte) (((byte) stringValue[(inGroup*i) + 1] & mask));
                        var block2 = (byte) (((byte) stringValue[(inGroup*i) + 2] & mask));
                        var block3 = (byte) (((byte) stringValue[(inGroup*i) + 3] & mask));

                        // Bits go high first. Example: 'A' padded to 'A   ' with LengthBytes 3
                        // gives 6-bit values 0x01, 0x20, 0x20, 0x20 and bytes 0x06, 0x08, 0x20.
                        padded[outGroup*i] = (byte) (((block0 << 2) | (block1 >> 4)) & 0xff);
                        padded[outGroup*i + 1] = (byte) (((block1 << 4) | (block2 >> 2)) & 0xff);
                        padded[outGroup*i + 2] = (byte) (((block2 << 6) | (block3)) & 0xff);
                    }

                    for (var i = 0; i < dataModelVariable.LengthBytes; i++)
                    {
                        buffer[relativeFirstPageOffset + i] = padded[i];
                    }

                    break;
                }
                case NativeDataType.String4Bit:
                {
                    var bcdString = (string) rawValue;
                    var dataLength = dataModelVariable.LengthBytes;
                    // Packs two characters per byte, the first in the high nibble, using Char2bcd
                    // codes. paddedLength is the byte count: the string length halved and rounded
                    // up, but at most LengthBytes.
                    var paddedLength = Math.Min(dataModelVariable.LengthBytes, (bcdString.Length + 1)/2);

                    for (var i = 0; i < paddedLength; i++)
                    {
                        var ch1 = Char2bcd(bcdString[2 * i]);
                        byte ch2;
                        // When the string length is odd, the low nibble of the last byte written
                        // is 0x0F. Example: '123' gives 0x12 and 0x3F.
                        if (bcdString.Length % 2 == 1 && i == paddedLength - 1)
                        {
                            ch2 = 0x0F;
                        }
                        else
                        {
                            ch2 = Char2bcd(bcdString[2*i + 1]);
                        }

                        buffer[relativeFirstPageOffset + i] = (byte) (((((ch2 & 0x0F) | (ch1 & 0x0F) << 4)) & 0xff));
                    }

                    // A shorter value is followed by one 0xFF byte, which MapBytesToData reads as
                    // the end, and the remaining bytes stay as they were. With LengthBytes 4,
                    // '123' writes 0x12, 0x3F and 0xFF, and keeps byte 3.
                    if (paddedLength < dataLength)
                    {
                        buffer[relativeFirstPageOffset + paddedLength] = 0xff;
                    }
                    break;
                }
                case NativeDataType.ByteArray:
                {
                    var byteArray = (byte[]) rawValue;
                    // Copies at most LengthBytes bytes; a shorter array leaves the rest of the
                    // field unchanged.
                    var index = (dataModelVariable.LengthBytes < byteArray.Length) ? dataModelVariable.LengthBytes : byteArray.Length;
                    Array.Copy(byteArray, 0, buffer, relativeFirstPageOffset, index);
                    break;
                }
                case NativeDataType.Boolean:
                {
                    if (IsString(rawValue))
                    {
                        rawValue = Boolean.Parse((string) rawValue);
                    }
                    // True is stored as 0xFF and false as 0x00; reading treats any nonzero byte as
                    // true.
                    buffer[relativeFirstPageOffset] = (bool) rawValue ? (byte) 0xFF : (byte) 0x00;
                    break;
                }
                case NativeDataType.UInt8:
                {
                    if (IsString(rawValue))
                    {
                        // Integer strings are parsed with the current culture, unlike Float and
                        // Double, which use FormatInfo.
                        rawValue = Byte.Parse((string) rawValue);
                    }
                    buffer[relativeFirstPageOffset] = (byte) rawValue;
                    break;
                }
                case NativeDataType.UInt16:
                {
                    if (IsString(rawValue))
                    {
                        rawValue = UInt16.Parse((string) rawValue);
                    }

                    // Example: 0x1234 is written as 0x12 0x34 for big-endian models and as 0x34
                    // 0x12 otherwise.
                    var sixteenBit = (ushort) rawValue;

                    if (IsBigEndian)
                    {
                        buffer[relativeFirstPageOffset] = (byte) ((int) (sixteenBit & 0xff00) >> 8);
                        buffer[relativeFirstPageOffset + 1] = (byte) (sixteenBit & 0x00ff);
                    }
                    else
                    {
                        buffer[relativeFirstPageOffset + 1] = (byte) ((int) (sixteenBit & 0xff00) >> 8);
                        buffer[relativeFirstPageOffset] = (byte) (sixteenBit & 0x00ff);
                    }
                    break;
                }
                case NativeDataType.UInt32:
                {
                    if (IsString(rawValue))
                    {
                        rawValue = UInt32.Parse((string) rawValue);
                    }

                    var thirtyTwoBit = (uint) rawValue;

                    if (IsBigEndian)
                    {
                        buffer[relativeFirstPageOffset] = (byte) ((thirtyTwoBit & 0xff000000u) >> 24);
                        buffer[relativeFirstPageOffset + 1] = (byte) ((thirtyTwoBit & 0x00ff0000u) >> 16);
                        buffer[relativeFirstPageOffset + 2] = (byte) ((thirtyTwoBit & 0x0000ff00u) >> 8);
                        buffer[relativeFirstPageOffset + 3] = (byte) (thirtyTwoBit & 0x000000ffu);
                    }
                    else
                    {
                        buffer[relativeFirstPageOffset + 3] = (byte) ((thirtyTwoBit & 0xff000000u) >> 24);
                        buffer[relativeFirstPageOffset + 2] = (byte) ((thirtyTwoBit & 0x00ff0000u) >> 16);
                        buffer[relativeFirstPageOffset + 1] = (byte) ((thirtyTwoBit & 0x0000ff00u) >> 8);
                        buffer[relativeFirstPageOffset] = (byte) (thirtyTwoBit & 0x000000ffu);
                    }
                    break;
                }
                case NativeDataType.UInt64:
                {
                    if (IsString(rawValue))
                    {
                        rawValue = UInt64.Parse((string) rawValue);
                    }

                    var sixtyfourBit = (ulong) rawValue;

                    // The value is split into two 32-bit halves. Big-endian writes the high half
                    // first, most significant byte first; little-endian writes all eight bytes in
                    // reverse.
                    var highHalf = (uint) (sixtyfourBit >> 32);
                    var lowHalf = (uint) sixtyfourBit;

                    if (IsBigEndian)
                    {
                        buffer[relativeFirstPageOffset] = (byte) ((highHalf & 0xff000000u) >> 24);
                        buffer[relativeFirstPageOffset + 1] = (byte) ((highHalf & 0x00ff0000u) >> 16);
                        buffer[relativeFirstPageOffset + 2] = (byte) ((highHalf & 0x0000ff00u) >> 8);
                        buffer[relativeFirstPageOffset + 3] = (byte) (highHalf & 0x000000ffu);
                        buffer[relativeFirstPageOffset + 4] = (byte) ((lowHalf & 0xff000000u) >> 24);
                        buffer[relativeFirstPageOffset + 5] = (byte) ((lowHalf & 0x00ff0000u) >> 16);
                        buffer[relativeFirstPageOffset + 6] = (byte) ((lowHalf & 0x0000ff00u) >> 8);
                        buffer[relativeFirstPageOffset + 7] = (byte) (lowHalf & 0x000000ffu);
                    }
                    else
                    {
                        buffer[relativeFirstPageOffset + 7] = (byte) ((highHalf & 0xff000000u) >> 24);
                        buffer[relativeFirstPageOffset + 6] = (byte) ((highHalf & 0x00ff0000u) >> 16);
                        buffer[relativeFirstPageOffset + 5] = (byte) ((highHalf & 0x0000ff00u) >> 8);
                        buffer[relativeFirstPageOffset + 4] = (byte) (highHalf & 0x000000ffu);
                        buffer[relativeFirstPageOffset + 3] = (byte) ((lowHalf & 0xff000000u) >> 24);
                        buffer[relativeFirstPageOffset + 2] = (byte) ((lowHalf & 0x00ff0000u) >> 16);
                        buffer[relativeFirstPageOffset + 1] = (byte) ((lowHalf & 0x0000ff00u) >> 8);
                        buffer[relativeFirstPageOffset] = (byte) (lowHalf & 0x000000ffu);
                    }
                    break;
                }
                case NativeDataType.Float:
                {
                    if (IsString(rawValue))
                    {
                        // Parsed with FormatInfo, so '1.5' reads the same under any current
                        // culture.
                        rawValue = float.Parse((string) rawValue, FormatInfo);
                    }

                    var float32Bit = (float) rawValue;

                    byte[] float32bitBytes = BitConverter.GetBytes(float32Bit);
                    // BitConverter yields the machine's byte order, so the bytes are reversed only
                    // when the machine is little-endian and the model is big-endian.
                    if (BitConverter.IsLittleEndian && IsBigEndian)
                    {
                        Array.Reverse(float32bitBytes);
                    }
                    Array.Copy(float32bitBytes, 0, buffer, relativeFirstPageOffset, 4);
                    break;
                }
                case NativeDataType.Double:
                {
                    if (IsString(rawValue))
                    {
                        rawValue = double.Parse((string) rawValue, FormatInfo);
                    }

                    var float64Bit = (double) rawValue;

                    byte[] float64bitBytes = BitConverter.GetBytes(float64Bit);
                    if (BitConverter.IsLittleEndian && IsBigEndian)
                    {
                        Array.Reverse(float64bitBytes);
                    }
                    Array.Copy(float64bitBytes, 0, buffer, relativeFirstPageOffset, 8);
                    break;
                }
                case NativeDataType.Date:
                {
                    // Takes no string input and writes four BCD bytes, whatever LengthBytes is:
                    // day, month, century and year within the century. Example: day 7, month 3 and
                    // year 1234 give 0x07, 0x03, 0x12 and 0x34.
                    var dateTimeField = (DateTime) rawValue;

                    int twoDigits = dateTimeField.Day;
                    buffer[relativeFirstPageOffset] = (byte) (((twoDigits/10) << 4) + (twoDigits%10));

                    twoDigits = dateTimeField.Month;
                    buffer[relativeFirstPageOffset + 1] = (byte) (((twoDigits/10) << 4) + (twoDigits%10));

                    twoDigits = dateTimeField.Year;
                    int century = twoDigits/100;
                    twoDigits = twoDigits%100;
                    buffer[relativeFirstPageOffset + 2] = (byte) (((century/10) << 4) + (century%10));
                    buffer[relativeFirstPageOffset + 3] = (byte) (((twoDigits/10) << 4) + (twoDigits%10));

                    break;
                }
                case NativeDataType.DateTime:
                {
                    if (IsString(rawValue))
                    {
                        rawValue = DateTime.Parse((string) (rawValue));
                    }
                    // Ticks is used as is; the value's Kind is not considered.
                    var date = ((DateTime) rawValue).Ticks;

                    // Gives whole seconds since the Unix epoch, since 62135596800 is the seconds
                    // count from DateTime's zero to that epoch. Sub-second ticks are dropped.
                    long seconds = (date/(TimeSpan.TicksPerSecond) - 62135596800);

                    // The count must fit in 32 unsigned bits; earlier times or larger counts
                    // throw.
                    if (seconds < 0 || seconds > 0xffffffff)
                    {
                        throw new DataModelException("Date is out of range for datetime (1970-2037).");
                    }

                    var thirtyTwoBit = (uint) seconds;

                    // Uses the same byte order as UInt32.
                    if (IsBigEndian)
                    {
                        buffer[relativeFirstPageOffset] = (byte) ((thirtyTwoBit & 0xff000000u) >> 24);
                        buffer[relativeFirstPageOffset + 1] = (byte) ((thirtyTwoBit & 0x00ff0000u) >> 16);
                        buffer[relativeFirstPageOffset + 2] = (byte) ((thirtyTwoBit & 0x0000ff00u) >> 8);
                        buffer[relativeFirstPageOffset + 3] = (byte) (thirtyTwoBit & 0x000000ffu);
                    }
                    else
                    {
                        buffer[relativeFirstPageOffset + 3] = (byte) ((thirtyTwoBit & 0xff000000u) >> 24);
                        buffer[relativeFirstPageOffset + 2] = (byte) ((thirtyTwoBit & 0x00ff0000u) >> 16);
                        buffer[relativeFirstPageOffset + 1] = (byte) ((thirtyTwoBit & 0x0000ff00u) >> 8);
                        buffer[relativeFirstPageOffset] = (byte) (thirtyTwoBit & 0x000000ffu);
                    }
                    break;
                }
            }

            return dataModelVariable.LengthBytes;
        }

        /// <summary>
        /// Reads the variable's value from a block buffer at the same position that MapDataToBytes
        /// writes it. Returns it boxed as string, byte[], bool, byte, ushort, uint, ulong, float,
        /// double or DateTime according to NativeDataType, and throws DataModelException for types
        /// without a case.
        /// </summary>
        public object MapBytesToData(MappingVariable variable, byte[] bytes)
        {
            var dataModelVariable = Variables.FirstOrDefault(v => v.Name == variable.Name);
            int relativeFirstPageOffset = variable.FirstPage*BlockSize + variable.FirstPageOffset;

            switch (dataModelVariable.NativeDataType)
            {
                case NativeDataType.String:
                {
                    int realLength = dataModelVariable.LengthBytes;
                    int i;
                    // The string ends at the first 0x00 or after LengthBytes bytes, and each byte
                    // becomes the char with the same code.
                    for (i = 0; i < dataModelVariable.LengthBytes; i++)
                    {
                        if (bytes[relativeFirstPageOffset + i] == 0x00)
                        {
                            realLength = i;
                            break;
                        }
                    }

                    var rValue = new char[realLength];
                    for (i = 0; i < realLength; i++)
                    {
                        rValue[i] = (char) (bytes[relativeFirstPageOffset + i]);
                    }
                    return new string(rValue);
                }
                case NativeDataType.String4Bit:
                {
                    // The length in characters comes from end markers: a whole 0xFF byte ends the
                    // string before that byte, and a low nibble of 0xF ends it after that byte's
                    // high nibble. 0xFF is tested first because its low nibble is also 0xF.
                    // Example: 0x12, 0x3F gives length 3 and '123'; with no marker, the length is
                    // 2*LengthBytes.
                    int realLength = 2* dataModelVariable.LengthBytes;
                    for (int i = 0; i < dataModelVariable.LengthBytes; i++)
                    {
                        if ((bytes[relativeFirstPageOffset + i]) == 0xFF)
                        {
                            realLength = 2*i;
                            break;
                            
                        }
                        if (((bytes[relativeFirstPageOffset + i]) & 0x0f) == 0x0f)
                        {
                            realLength = 2*i + 1;
                            break;
                        }
                    }

                    int j;
                    var rValue = new char[realLength];
                    for (j = 0; j < (realLength + 1)/2; j++)
                    {
                        byte ch1 = (byte) ((bytes[relativeFirstPageOffset + j] >> 4) & 0x0f);
                        byte ch2 = (byte) ((bytes[relativeFirstPageOffset + j]) & 0x0f);

                        // For an odd length, the low nibble of the final byte is the marker and is
                        // skipped.
                        if ((realLength % 2) == 0 || j < (realLength + 1)/2 - 1)
                        {
                            rValue[2*j + 1] = Bcd2char(ch2);
                        }
                        rValue[2*j] = Bcd2char(ch1);
                    }
                    return new string(rValue);
                }
                case NativeDataType.String6Bit:
                {
                    const int inGroup = 4;
                    const int outGroup = 3;
                    // Uses the same grouping as writing: each group of three bytes gives four
                    // 6-bit characters.
                    int groups = (dataModelVariable.LengthBytes - 1)/outGroup + 1;
                    var padded = new char[groups*inGroup];
                    var expanded = new byte[groups*outGroup];

                    for (int i = 0; i < groups; i++)
                    {
                        // Bytes past LengthBytes in the last group keep these preset values. They
                        // only feed characters at or past rawLength, which are dropped.
                        expanded[outGroup*i] = 2;
                        expanded[outGroup*i + 1] = 8;
                        expanded[outGroup*i + 2] = 32;
                    }

                    for (int i = 0; i < dataModelVariable.LengthBytes; i++)
                    {
                        expanded[i] = bytes[relativeFirstPageOffset + i];
                    }

                    for (int i = 0; i < groups; i++)
                    {
                        var block0 = expanded[outGroup*i];
                        var block1 = expanded[outGroup*i + 1];
                        var block2 = expanded[outGroup*i + 2];

                        padded[inGroup*i] = (char) (block0 >> 2);
                        padded[inGroup*i + 1] = (char) ((((block0 & 0x03) << 4) | (block1 >> 4)));
                        padded[inGroup*i + 2] = (char) ((((block1 & 0x0f) << 2) | (block2 >> 6)));
                        padded[inGroup*i + 3] = (char) (block2 & 0x3f);

                        for (int j = 0; j < inGroup; j++)
                        {
                            // Values below 0x20 came from '@' to '_' and are shifted back by 64;
                            // values from 0x20 to 0x3F are already ' ' to '?'.
                            if (padded[inGroup*i + j] < ' ')
                            {
                                padded[inGroup*i + j] += (char) 64;
                            }
                        }
                    }

                    // Keeps only characters fully backed by real bytes: LengthBytes*4/3 rounded
                    // down, so LengthBytes 4 yields 5 characters.
                    int rawLength = dataModelVariable.LengthBytes*inGroup/outGroup;
                    var rValue = new char[rawLength];

                    for (int i = 0; i < rawLength; i++)
                    {
                        rValue[i] = padded[i];
                    }

                    // TrimEnd removes the space padding, along with any trailing spaces the
                    // written text had. Example: 0x06, 0x08, 0x20 decode to 'A   ' and return 'A'.
                    return new string(rValue).TrimEnd();
                }
                case NativeDataType.ByteArray:
                case NativeDataType.Epc:
                {
                    // Always returns exactly LengthBytes bytes, whatever length was written.
                    var byteArray = new byte[dataModelVariable.LengthBytes];
                    Array.Copy(bytes, relativeFirstPageOffset, byteArray, 0, byteArray.Length);
                    return byteArray;
                }
                case NativeDataType.Boolean:
                {
                    var booleanValue = bytes[relativeFirstPageOffset] != 0x00;
                    return booleanValue;
                }
                case NativeDataType.UInt8:
                {
                    return bytes[relativeFirstPageOffset];
                }
                case NativeDataType.UInt16:
                {
                    // Assembled in a uint and then narrowed. Example: bytes 0x12 0x34 read back as
                    // 0x1234 for big-endian models and as 0x3412 otherwise.
                    uint rValue = 0;
                    if (IsBigEndian)
                    {
                        rValue |= (uint)(bytes[relativeFirstPageOffset] << 8);
                        rValue |= bytes[relativeFirstPageOffset + 1];
                    }
                    else
                    {
                        
                        rValue |= (uint)(bytes[relativeFirstPageOffset + 1] << 8);
                        rValue |= bytes[relativeFirstPageOffset];
                    }
                    return (ushort) rValue;
                }
                case NativeDataType.UInt32:
                {
                    uint rValue = 0;
                    if (IsBigEndian)
                    {
                        rValue |= (uint) (bytes[relativeFirstPageOffset] << 24);
                        rValue |= (uint) (bytes[relativeFirstPageOffset + 1] << 16);
                        rValue |= (uint) (bytes[relativeFirstPageOffset + 2] << 8);
                        rValue |= bytes[relativeFirstPageOffset + 3];
                    }
                    else
                    {
                        rValue |= (uint) (bytes[relativeFirstPageOffset + 3] << 24);
                        rValue |= (uint) (bytes[relativeFirstPageOffset + 2] << 16);
                        rValue |= (uint) (bytes[relativeFirstPageOffset + 1] << 8);
                        rValue |= bytes[relativeFirstPageOffset];
                    }

                    return rValue;
                }
                case NativeDataType.UInt64:
                {
                    uint highHalf = 0;
                    uint lowHalf = 0;

                    if (IsBigEndian)
                    {
                        highHalf |= (uint) (bytes[relativeFirstPageOffset] << 24);
                        highHalf |= (uint) (bytes[relativeFirstPageOffset + 1] << 16);
                        highHalf |= (uint) (bytes[relativeFirstPageOffset + 2] << 8);
                        highHalf |= bytes[relativeFirstPageOffset + 3];
                        lowHalf |= (uint) (bytes[relativeFirstPageOffset + 4] << 24);
                        lowHalf |= (uint) (bytes[relativeFirstPageOffset + 5] << 16);
                        lowHalf |= (uint) (bytes[relativeFirstPageOffset + 6] << 8);
                        lowHalf |= bytes[relativeFirstPageOffset + 7];
                    }
                    else
                    {
                        highHalf |= (uint) (bytes[relativeFirstPageOffset + 7] << 24);
                        highHalf |= (uint) (bytes[relativeFirstPageOffset + 6] << 16);
                        highHalf |= (uint) (bytes[relativeFirstPageOffset + 5] << 8);
                        highHalf |= bytes[relativeFirstPageOffset + 4];
                        lowHalf |= (uint) (bytes[relativeFirstPageOffset + 3] << 24);
                        lowHalf |= (uint) (bytes[relativeFirstPageOffset + 2] << 16);
                        lowHalf |= (uint) (bytes[relativeFirstPageOffset + 1] << 8);
                        lowHalf |= bytes[relativeFirstPageOffset];
                    }

                    // The cast to ulong comes before the shift, because shifting a 32-bit uint by
                    // 32 would leave it unchanged.
                    return (ulong) highHalf << 32 | lowHalf;
                }
                case NativeDataType.Float:
                {

                    byte[] bytesFloat = new byte[4];
                    Array.Copy(bytes, relativeFirstPageOffset, bytesFloat, 0, 4);
                    // Reversed under the same condition as in MapDataToBytes, so a written value
                    // reads back the same.
                    if (BitConverter.IsLittleEndian && IsBigEndian)
                    {
                        Array.Reverse(bytesFloat);
                    }
                    float rValue = BitConverter.ToSingle(bytesFloat, 0);
                    return rValue;

                }
                case NativeDataType.Double:
                {
                    
                    byte[] bytesFloat = new byte[8];
                    Array.Copy(bytes, relativeFirstPageOffset, bytesFloat, 0, 8);
                    if (BitConverter.IsLittleEndian && IsBigEndian)
                    {
                        Array.Reverse(bytesFloat);
                    }
                    double rValue = BitConverter.ToDouble(bytesFloat, 0);
                    return rValue;
                   
                }
                case NativeDataType.Date:
                {
                    // Digits are gathered as for String4Bit, with the same 0xFF and 0xF end
                    // markers. Positions 0-1 hold the day, 2-3 the month and 4-7 the year, and
                    // positions past the found length stay 0. Reading digits 4 to 7 needs
                    // LengthBytes of at least 4.
                    int realLength = 2*dataModelVariable.LengthBytes;
                    var bcdString = new int[realLength];

                    int i;
                    for (i = 0; i < dataModelVariable.LengthBytes; i++)
                    {
                        if ((bytes[relativeFirstPageOffset + i]) == 0xFF)
                        {
                            realLength = 2*i;
                            break;
                        }
                        if ((bytes[relativeFirstPageOffset + i] & 0x0f) == 0x0f)
                        {
                            realLength = 2*i + 1;
                            break;
                        }
                    }

                    int j;
                    // Returned, after a warning is logged, whenever a digit is above 9 or the date
                    // is impossible.
                    var dateBcdPreset = new DateTime(1970, 1, 1);

                    for (j = 0; j < (realLength + 1)/2; j++)
                    {
                        var ch1 = (byte) ((bytes[relativeFirstPageOffset + j] >> 4) & 0x0f);
                        var ch2 = (byte) ((bytes[relativeFirstPageOffset + j]) & 0x0f);

                        if ((realLength%2) == 0 || j < (realLength + 1)/2 - 1)
                        {
                            if (ch2 > 9)
                            {
                                _logger.Warn("Read invalid Date data from tag. Using date of '" + dateBcdPreset + "'");
                                return dateBcdPreset; //Hack, until we have Nullable types in the DLL
                            }
                            bcdString[2*j + 1] = ch2;
                        }
                        if (ch1 > 9)
                        {
                            _logger.Warn("Read invalid Date data from tag. Using date of '" + dateBcdPreset + "'.");
                            return dateBcdPreset; //Hack, until we have Nullable types in the DLL
                        }
                        bcdString[2*j] = ch1;
                    }

                    // Example: bytes 0x07, 0x03, 0x12, 0x34 give digits 0,7,0,3,1,2,3,4, so year
                    // 1234, month 3 and day 7.
                    int centuryPlusYear = bcdString[4]*1000 + bcdString[5]*100 + bcdString[6]*10 + bcdString[7];
                    if (centuryPlusYear < 1 || centuryPlusYear > 9999)
                    {
                        _logger.Warn("Read invalid Date data from tag. Using date of '" + dateBcdPreset + "'.");
                        return dateBcdPreset; //Hack, until we have Nullable types in the DLL
                    }

                    int month = bcdString[2]*10 + bcdString[3];
                    if (month < 1 || month > 12)
                    {
                        _logger.Warn("Read invalid Date data from tag. Using date of '" + dateBcdPreset + "'.");
                        return dateBcdPreset; //Hack, until we have Nullable types in the DLL
                    }

                    int day = bcdString[0]*10 + bcdString[1];
                    // DaysInMonth applies leap years, so day 29 in month 2 passes only in a leap
                    // year.
                    if (day < 1 || day > DateTime.DaysInMonth(centuryPlusYear, month))
                    {
                        _logger.Warn("Read invalid Date data from tag. Using date of '" + dateBcdPreset + "'.");
                        return dateBcdPreset; //Hack, until we have Nullable types in the DLL
                    }

                    return new DateTime(centuryPlusYear, month, day);
                }
                case NativeDataType.DateTime:
                {
                    uint thirtyTwoBit = 0;
                    if (IsBigEndian)
                    {
                        thirtyTwoBit |= (uint)(bytes[relativeFirstPageOffset] << 24);
                        thirtyTwoBit |= (uint)(bytes[relativeFirstPageOffset + 1] << 16);
                        thirtyTwoBit |= (uint)(bytes[relativeFirstPageOffset+2] << 8);
                        thirtyTwoBit |= bytes[relativeFirstPageOffset + 3];
                    }
                    else
                    {
                        thirtyTwoBit |= (uint) (bytes[relativeFirstPageOffset + 3] << 24);
                        thirtyTwoBit |= (uint)(bytes[relativeFirstPageOffset + 2] << 16);
                        thirtyTwoBit |= (uint)(bytes[relativeFirstPageOffset + 1] << 8);
                        thirtyTwoBit |= bytes[relativeFirstPageOffset];
                    }
                    // Inverse of the DateTime encoding: seconds since 1970 plus the 0001-to-1970
                    // offset, multiplied by the ticks per second.
                    long ticks = (thirtyTwoBit + 62135596800) * TimeSpan.TicksPerSecond;
                    // The result has DateTimeKind.Unspecified.
                    return new DateTime(ticks);
                }
                default:
                {
                    throw new DataModelException("Unkown DMVarType '" + dataModelVariable.NativeDataType + "' found.");
                }
            }
        }

        /// <summary>
        /// Returns false as soon as a variable's next neighbour by Index starts before that
        /// variable ends. Because Index follows Offset order, checking neighbours also covers every
        /// other pair. Example: Offset 0 with LengthBytes 4 followed by Offset 3 overlaps, since 3
        /// &lt; 4; a following Offset of 4 only touches it and is allowed.
        /// </summary>
        private bool IsValidLayout()
        {
            foreach (DataModelVariable dataModelVariable in Variables)
            {
                var nextDataModelVariable = Variables.FirstOrDefault(v => v.Index == dataModelVariable.Index + 1);
                if (nextDataModelVariable != null)
                {
                    if ((nextDataModelVariable.Offset) < (dataModelVariable.Offset + dataModelVariable.LengthBytes))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Maps the sixteen symbols allowed in String4Bit values: digits to 0-9, then ' ', '.',
        /// ',', ':', '-' and '+' to 10-15. Any other character throws; Bcd2char is the inverse.
        /// </summary>
        private byte Char2bcd(char ch)
        {
            if (ch >= '0' && ch <= '9')
            {
                return (byte)(ch - '0');
            }
            if (ch == ' ')
            {
                return 10;
            }
            if (ch == '.')
            {
                return 11;
            }
            if (ch == ',')
            {
                return 12;
            }
            if (ch == ':')
            {
                return 13;
            }
            if (ch == '-')
            {
                return 14;
            }
            if (ch == '+')
            {
                return 15;
            }

            throw new DataModelException("Illegal character '" + ch + "' in bcd string.");
        }

        private char Bcd2char(byte bcd)
        {
            if (bcd >= 0 && bcd <= 9)
            {
                return (char) (bcd + '0');
            }
            if (bcd == 10)
            {
                return ' ';
            }
            if (bcd == 11)
            {
                return '.';
            }
            if (bcd == 12)
            {
                return ',';
            }
            if (bcd == 13)
            {
                return ':';
            }
            if (bcd == 14)
            {
                return '-';
            }
            if (bcd == 15)
            {
                return '+';
            }

            throw new DataModelException("Illegal character '" + bcd + "' in bcd string.");
        }

        /// <summary>
        /// An exact type test; val must not be null, since GetType on null throws
        /// NullReferenceException.
        /// </summary>
        private bool IsString(object val)
        {
            return val.GetType() == typeof(string);
        }

        /// <summary>
        /// Orders ascending by Offset, using the sign of the difference. Equal offsets compare as
        /// 0, and List.Sort does not keep their input order.
        /// </summary>
        private class DataModelVariableComparer : IComparer<DataModelVariable>
        {
            public int Compare(DataModelVariable x, DataModelVariable y)
            {
                return (x.Offset) - (y.Offset);
            }
        }
    }
}
