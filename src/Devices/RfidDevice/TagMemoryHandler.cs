/*
 * Wraps the delegates a reader driver supplies for tag memory access, and splits large block reads
 * and writes into several calls that stay within the per-call block limits. Callers use
 * ReadBlocks, WriteBlocks, the bank methods and the AFI/DSFI methods. Each method looks up its
 * delegate when it is called and throws when no usable delegate is set: NotSupportedException in
 * most cases, DeviceException for user-memory writes. When constructed without a user-memory read
 * delegate, it keeps its own byte buffer, serves reads from it, and copies each WriteBlocks call
 * into it before passing the write on. The static retry helpers call a bank delegate until it
 * succeeds or the retry count runs out, serialized by one lock shared by every instance.
 */
using System;
using System.Linq;

using Connect.Core.Tag;
using Connect.Tools;
using Connect.Tools.Logging;

namespace Connect.Core.Devices.RfidDevice
{
    /// <summary>
    /// A constructor configures the instance, but every delegate field stays public and writable,
    /// and each method reads its delegate only at call time.
    /// </summary>
    public class TagMemoryHandler
    {
        /// <summary>
        /// Static, because the static retry helpers log through it.
        /// </summary>
        private static ILog _statLogger = LogManager.GetLogger(typeof(TagMemoryHandler));
        private ILog _logger = LogManager.GetLogger(typeof(TagMemoryHandler));
        /// <summary>
        /// True only when the constructor received a null read delegate. It gates the TagMemory
        /// setter and makes WriteBlocks copy each write into _data.
        /// </summary>
        private bool _useMemoryHandler;
        /// <summary>
        /// Internal memory used in that mode. Block n starts at byte n * BlockSize.
        /// </summary>
        private byte[] _data;
        /// <summary>
        /// Static, so one lock serializes the three retry helpers across every instance.
        /// </summary>
        private static readonly object _syncLock = new object();

        /// <summary>
        /// Takes the tag, the first block and the block count, and returns the bytes. After
        /// construction it is null only if reassigned, because a null constructor argument is
        /// replaced by ReadBlocksFromMemory.
        /// </summary>
        public Func<IDataModelTag, int, int, byte[]> ReadUserMemoryBlocksHandler;
        /// <summary>
        /// When both user-memory write delegates are set, WriteBlocks uses this one and no
        /// selection mask is passed.
        /// </summary>
        public Action<IDataModelTag, int, int, byte[]> WriteUserMemoryBlocksHandler;
        public Action<IDataModelTag, int, int, byte[], EpcSelectionMask> WriteUserMemoryBlocksWithSelectionHandler;

        /// <summary>
        /// Bank delegates take the bank plus a block offset and count. WriteBankBlocks with a mask
        /// parameter picks the plain or selection variant depending on whether the mask is null.
        /// </summary>
        public Func<IDataModelTag, EpcMemoryBank, int, int, byte[]> ReadMemoryBankHandler;
        public Action<IDataModelTag, EpcMemoryBank, int, int, byte[]> WriteMemoryBankHandler;
        public Action<IDataModelTag, EpcMemoryBank, int, int, byte[], EpcSelectionMask> WriteMemoryBankWithSelectionHandler;

        /// <summary>
        /// Single-byte register accessors. The matching public methods throw NotSupportedException
        /// when the delegate is null.
        /// </summary>
        public Func<IDataModelTag, byte> ReadAFIHandler;
        public Func<IDataModelTag, byte> ReadDSFIHandler;
        public Action<IDataModelTag, byte> WriteAFIHandler;
        public Action<IDataModelTag, byte> WriteDSFIHandler;

        /// <summary>
        /// Per-call block limits. Larger requests are split into chunks of at most this many
        /// blocks. Each limit must be above zero, since each chunking loop advances by it.
        /// </summary>
        public int MaxReadBlockCount { get; set; }
        public int MaxWriteBlockCount { get; set; }
        /// <summary>
        /// Bytes per block. It turns block counts into byte offsets when chunked writes are cut and
        /// when the internal buffer is copied.
        /// </summary>
        public int BlockSize { get; set; }
        public int MemoryBank { get; set; }

        public EPCC1G2MemoryPartition ReadPartitionSelection { get; set; }
        public EPCC1G2MemoryPartition WritePartitionSelection { get; set; }

        /// <summary>
        /// Write-only. It replaces the internal buffer, and later reads come from the new array, so
        /// reads beyond its end make Array.Copy throw.
        /// </summary>
        public byte[] TagMemory
        {
            set
            {
                // In delegate mode _data is never read, so setting it is refused.
                if (!this._useMemoryHandler)
                {
                    throw new InvalidOperationException("Memory handling is only supported when using the internal readBlocksHandler. Use Constructor with readBlcoksHandler set to null.");
                }
                this._data = value;
            }
        }

        #region contructor
        /// <summary>
        /// Plain user-memory delegates only. Bank, AFI and DSFI delegates stay null and both
        /// partition selections are None, so the bank and register methods throw
        /// NotSupportedException.
        /// </summary>
        public TagMemoryHandler(
            Func<IDataModelTag, int, int, byte[]> readBlocksHandler,
            Action<IDataModelTag, int, int, byte[]> writeBlocksHandler,
            int blockSize,
            int maxReadBlockCount,
            int maxWriteBlockCount)
            :this(
            readBlocksHandler,
            writeBlocksHandler,
            null,
            EPCC1G2MemoryPartition.None,
            null,
            EPCC1G2MemoryPartition.None,
            null,
            null,
            null,
            null,
            blockSize,
            maxReadBlockCount,
            maxWriteBlockCount)
        {}

        /// <summary>
        /// Like the plain overload, but with the selection-aware user-memory write delegate.
        /// WriteUserMemoryBlocksHandler stays null, so WriteBlocks goes to the selection delegate.
        /// </summary>
        public TagMemoryHandler(
            Func<IDataModelTag, int, int, byte[]> readBlocksHandler,
            Action<IDataModelTag, int, int, byte[], EpcSelectionMask> writeBlocksWithSelectionHandler,
            int blockSize,
            int maxReadBlockCount,
            int maxWriteBlockCount)
            : this(
            readBlocksHandler,
            writeBlocksWithSelectionHandler,
            null,
            EPCC1G2MemoryPartition.None,
            null,
            EPCC1G2MemoryPartition.None,
            null,
            null,
            null,
            null,
            blockSize,
            maxReadBlockCount,
            maxWriteBlockCount)
        { }

        /// <summary>
        /// Adds plain bank delegates. Both partition selections default to PC_EPC, and the register
        /// delegates stay null.
        /// </summary>
        public TagMemoryHandler(
            Func<IDataModelTag, int, int, byte[]> readBlocksHandler,
            Action<IDataModelTag, int, int, byte[]> writeBlocksHandler,
            Func<IDataModelTag, EpcMemoryBank, int, int, byte[]> readBankBlocksHandler,
            Action<IDataModelTag, EpcMemoryBank, int, int, byte[]> writeBankBlocksHandler,
            int blockSize,
            int maxReadBlockCount,
            int maxWriteBlockCount)
            : this(
            readBlocksHandler,
            writeBlocksHandler,
            readBankBlocksHandler,
            EPCC1G2MemoryPartition.PC_EPC,
            writeBankBlocksHandler,
            EPCC1G2MemoryPartition.PC_EPC,
            null,
            null,
            null,
            null,
            blockSize,
            maxReadBlockCount,
            maxWriteBlockCount)
        { }

        /// <summary>
        /// Selection-aware counterpart of the bank overload above, also defaulting both partitions
        /// to PC_EPC.
        /// </summary>
        public TagMemoryHandler(
            Func<IDataModelTag, int, int, byte[]> readBlocksHandler,
            Action<IDataModelTag, int, int, byte[], EpcSelectionMask> writeBlocksWithSelectionHandler,
            Func<IDataModelTag, EpcMemoryBank, int, int, byte[]> readBankBlocksHandler,
            Action<IDataModelTag, EpcMemoryBank, int, int, byte[], EpcSelectionMask> writeBankBlocksWithSelectionHandler,
            int blockSize,
            int maxReadBlockCount,
            int maxWriteBlockCount)
            : this(
            readBlocksHandler,
            writeBlocksWithSelectionHandler,
            readBankBlocksHandler,
            EPCC1G2MemoryPartition.PC_EPC,
            writeBankBlocksWithSelectionHandler,
            EPCC1G2MemoryPartition.PC_EPC,
            null,
            null,
            null,
            null,
            blockSize,
            maxReadBlockCount,
            maxWriteBlockCount)
        { }

        /// <summary>
        /// Plain delegates with caller-chosen partitions. AFI and DSFI delegates stay null.
        /// </summary>
        public TagMemoryHandler(
            Func<IDataModelTag, int, int, byte[]> readBlocksHandler,
            Action<IDataModelTag, int, int, byte[]> writeBlocksHandler,
            Func<IDataModelTag, EpcMemoryBank, int, int, byte[]> readBankBlocksHandler,
            EPCC1G2MemoryPartition readPartitionSelection,
            Action<IDataModelTag, EpcMemoryBank, int, int, byte[]> writeBankBlocksHandler,
            EPCC1G2MemoryPartition writePartitionSelection,
            int blockSize,
            int maxReadBlockCount,
            int maxWriteBlockCount)
            : this(
            readBlocksHandler,
            writeBlocksHandler,
            readBankBlocksHandler,
            readPartitionSelection,
            writeBankBlocksHandler,
            writePartitionSelection,
            null,
            null,
            null,
            null,
            blockSize,
            maxReadBlockCount,
            maxWriteBlockCount)
        {}

        /// <summary>
        /// Selection-aware delegates with caller-chosen partitions and no register delegates.
        /// </summary>
        public TagMemoryHandler(
            Func<IDataModelTag, int, int, byte[]> readBlocksHandler,
            Action<IDataModelTag, int, int, byte[], EpcSelectionMask> writeBlocksWithSelectionHandler,
            Func<IDataModelTag, EpcMemoryBank, int, int, byte[]> readBankBlocksHandler,
            EPCC1G2MemoryPartition readPartitionSelection,
            Action<IDataModelTag, EpcMemoryBank, int, int, byte[], EpcSelectionMask> writeBankBlocksWithSelectionHandler,
            EPCC1G2MemoryPartition writePartitionSelection,
            int blockSize,
            int maxReadBlockCount,
            int maxWriteBlockCount)
            : this(
            readBlocksHandler,
            writeBlocksWithSelectionHandler,
            readBankBlocksHandler,
            readPartitionSelection,
            writeBankBlocksWithSelectionHandler,
            writePartitionSelection,
            null,
            null,
            null,
            null,
            blockSize,
            maxReadBlockCount,
            maxWriteBlockCount)
        { }

        /// <summary>
        /// Full plain set including AFI and DSFI delegates, with partitions defaulting to PC_EPC.
        /// </summary>
        public TagMemoryHandler(
           Func<IDataModelTag, int, int, byte[]> readBlocksHandler,
           Action<IDataModelTag, int, int, byte[]> writeBlocksHandler,
           Func<IDataModelTag, EpcMemoryBank, int, int, byte[]> readBankBlocksHandler,
           Action<IDataModelTag, EpcMemoryBank, int, int, byte[]> writeBankBlocksHandler,
           Func<IDataModelTag, byte> readAFIHandler,
           Action<IDataModelTag, byte> writeAFIHandler,
           Func<IDataModelTag, byte> readDSFIHandler,
           Action<IDataModelTag, byte> writeDSFIHandler,
           int blockSize,
            int maxReadBlockCount,
            int maxWriteBlockCount) :
            this(
           readBlocksHandler,
           writeBlocksHandler,
           readBankBlocksHandler,
           EPCC1G2MemoryPartition.PC_EPC,
           writeBankBlocksHandler,
           EPCC1G2MemoryPartition.PC_EPC,
           readAFIHandler,
           writeAFIHandler,
           readDSFIHandler,
           writeDSFIHandler,
            blockSize,
            maxReadBlockCount,
            maxWriteBlockCount)
        {}

        /// <summary>
        /// Full selection-aware set, with partitions defaulting to PC_EPC.
        /// </summary>
        public TagMemoryHandler(
           Func<IDataModelTag, int, int, byte[]> readBlocksHandler,
           Action<IDataModelTag, int, int, byte[], EpcSelectionMask> writeBlocksWithSelectionHandler,
           Func<IDataModelTag, EpcMemoryBank, int, int, byte[]> readBankBlocksHandler,
           Action<IDataModelTag, EpcMemoryBank, int, int, byte[], EpcSelectionMask> writeBankBlocksWithSelectionHandler,
           Func<IDataModelTag, byte> readAFIHandler,
           Action<IDataModelTag, byte> writeAFIHandler,
           Func<IDataModelTag, byte> readDSFIHandler,
           Action<IDataModelTag, byte> writeDSFIHandler,
           int blockSize,
            int maxReadBlockCount,
            int maxWriteBlockCount) :
            this(
           readBlocksHandler,
           writeBlocksWithSelectionHandler,
           readBankBlocksHandler,
           EPCC1G2MemoryPartition.PC_EPC,
           writeBankBlocksWithSelectionHandler,
           EPCC1G2MemoryPartition.PC_EPC,
           readAFIHandler,
           writeAFIHandler,
           readDSFIHandler,
           writeDSFIHandler,
            blockSize,
            maxReadBlockCount,
            maxWriteBlockCount)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="TagMemoryHandler"/> class.
        /// </summary>
        /// <param name="readBlocksHandler">The read blocks handler.</param>
        /// <param name="writeBlocksHandler">The write blocks handler.</param>
        /// <param name="readPartitionSelection">The read partition selection.</param>
        /// <param name="readBankBlocksHandler">The read bank blocks handler.</param>
        /// <param name="writeBankBlocksHandler">The write bank blocks handler.</param>
        /// <param name="writePartitionSelection">The write partition selection.</param>
        /// <param name="blockSize">Size of the block.</param>
        /// <param name="maxReadBlockCount">The maximum read block count.</param>
        /// <param name="maxWriteBlockCount">The maximum write block count.</param>
        public TagMemoryHandler(
            Func<IDataModelTag, int, int, byte[]> readBlocksHandler,
            Action<IDataModelTag, int, int, byte[]> writeBlocksHandler,
            Func<IDataModelTag, EpcMemoryBank, int, int, byte[]> readBankBlocksHandler,
            EPCC1G2MemoryPartition readPartitionSelection,
            Action<IDataModelTag, EpcMemoryBank, int, int, byte[]> writeBankBlocksHandler,
            EPCC1G2MemoryPartition writePartitionSelection,
            Func<IDataModelTag, byte> readAFIHandler,
            Action<IDataModelTag, byte> writeAFIHandler,
            Func<IDataModelTag, byte> readDSFIHandler,
            Action<IDataModelTag, byte> writeDSFIHandler,
            int blockSize,
            int maxReadBlockCount,
            int maxWriteBlockCount)
        {
            // A null read delegate selects internal-memory mode. The write delegate is not
            // replaced, so writes still need one.
            if (readBlocksHandler == null)
            {
                this._useMemoryHandler = true;
                // Sized to the larger of the two limits. For example, blockSize 4, maxRead 8 and
                // maxWrite 16 give 64 bytes. TagMemory can swap in another array later.
                this._data = new byte[blockSize * Math.Max(maxReadBlockCount, maxWriteBlockCount)];
                // Bound to this instance. It reads BlockSize at call time, so assigning BlockSize
                // further down is still in time.
                readBlocksHandler = ReadBlocksFromMemory;
            }

            this.ReadUserMemoryBlocksHandler = readBlocksHandler;
            // This overload fills only the plain write delegates and leaves the selection variants
            // null.
            this.WriteUserMemoryBlocksHandler = writeBlocksHandler;

            this.ReadMemoryBankHandler = readBankBlocksHandler;
            this.ReadPartitionSelection = readPartitionSelection;
            this.WritePartitionSelection = writePartitionSelection;
            this.WriteMemoryBankHandler = writeBankBlocksHandler;

            this.ReadAFIHandler = readAFIHandler;
            this.WriteAFIHandler = writeAFIHandler;
            this.ReadDSFIHandler = readDSFIHandler;
            this.WriteDSFIHandler = writeDSFIHandler;

            this.MaxReadBlockCount = maxReadBlockCount;
            this.MaxWriteBlockCount = maxWriteBlockCount;
            this.BlockSize = blockSize;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TagMemoryHandler"/> class.
        /// </summary>
        /// <param name="readBlocksHandler">The read blocks handler.</param>
        /// <param name="writeBlocksWithSelectionHandler">The write blocks with EPC mask handler.</param>
        /// <param name="readPartitionSelection">The read partition selection.</param>
        /// <param name="readBankBlocksHandler">The read bank blocks handler.</param>
        /// <param name="writeBankBlocksWithSelectionHandler">The write bank blocks with EPC mask handler.</param>
        /// <param name="writePartitionSelection">The write partition selection.</param>
        /// <param name="blockSize">Size of the block.</param>
        /// <param name="maxReadBlockCount">The maximum read block count.</param>
        /// <param name="maxWriteBlockCount">The maximum write block count.</param>
        public TagMemoryHandler(
            Func<IDataModelTag, int, int, byte[]> readBlocksHandler,
            Action<IDataModelTag, int, int, byte[], EpcSelectionMask> writeBlocksWithSelectionHandler,
            Func<IDataModelTag, EpcMemoryBank, int, int, byte[]> readBankBlocksHandler,
            EPCC1G2MemoryPartition readPartitionSelection,
            Action<IDataModelTag, EpcMemoryBank, int, int, byte[], EpcSelectionMask> writeBankBlocksWithSelectionHandler,
            EPCC1G2MemoryPartition writePartitionSelection,
            Func<IDataModelTag, byte> readAFIHandler,
            Action<IDataModelTag, byte> writeAFIHandler,
            Func<IDataModelTag, byte> readDSFIHandler,
            Action<IDataModelTag, byte> writeDSFIHandler,
            int blockSize,
            int maxReadBlockCount,
            int maxWriteBlockCount)
        {
            // Same internal-memory switch as the plain-write constructor.
            if (readBlocksHandler == null)
            {
                this._useMemoryHandler = true;
                this._data = new byte[blockSize * Math.Max(maxReadBlockCount, maxWriteBlockCount)];
                readBlocksHandler = ReadBlocksFromMemory;
            }

            this.ReadUserMemoryBlocksHandler = readBlocksHandler;
            // Only the selection write delegates are set. The plain ones stay null, so
            // WriteBankBlocks without a mask, or with a null mask, throws NotSupportedException.
            this.WriteUserMemoryBlocksWithSelectionHandler = writeBlocksWithSelectionHandler;

            this.ReadMemoryBankHandler = readBankBlocksHandler;
            this.ReadPartitionSelection = readPartitionSelection;
            this.WritePartitionSelection = writePartitionSelection;
            this.WriteMemoryBankWithSelectionHandler = writeBankBlocksWithSelectionHandler;

            this.ReadAFIHandler = readAFIHandler;
            this.WriteAFIHandler = writeAFIHandler;
            this.ReadDSFIHandler = readDSFIHandler;
            this.WriteDSFIHandler = writeDSFIHandler;

            this.MaxReadBlockCount = maxReadBlockCount;
            this.MaxWriteBlockCount = maxWriteBlockCount;
            this.BlockSize = blockSize;
        }
        #endregion
        
        /// <summary>
        /// Splits the request into calls of at most MaxReadBlockCount blocks and joins the returned
        /// arrays in block order.
        /// </summary>
        public byte[] ReadBlocks(IDataModelTag tag, int start, int count)
        {
            if (this.ReadUserMemoryBlocksHandler != null)
            {
                // Example: with count 10 and limit 4, the delegate gets blocks start to start+3,
                // start+4 to start+7, then start+8 to start+9. A count of zero or less skips
                // chunking and reaches the delegate unchanged.
                if (count > this.MaxReadBlockCount)
                {
                    //do multiple reads
                    DataBuffer buffer = new DataBuffer();
                    int localCount;
                    int remainToRead = count;
                    int remainOffset = 0;
                    while (remainToRead > 0)
                    {
                        localCount = remainToRead > this.MaxReadBlockCount ? this.MaxReadBlockCount : remainToRead;
                        buffer.AppendByteArray(this.ReadUserMemoryBlocksHandler(tag, start + remainOffset, localCount));
                        remainOffset += localCount;
                        remainToRead -= localCount;
                    }
                    return buffer.Content;
                }
                else
                {
                    // Within the limit, the delegate's own array is returned with no copy and no
                    // length check.
                    return this.ReadUserMemoryBlocksHandler(tag, start, count);
                }
            }
            // Reached only if the field was set to null after construction.
            throw new NotSupportedException("Reading from tag " + tag.Identifier + " is not supported!");
        }

        /// <summary>
        /// No mask. The plain delegate is still preferred, and the selection delegate would receive
        /// null.
        /// </summary>
        public void WriteBlocks(IDataModelTag tag, int start, int count, byte[] data)
        {
            this.WriteBlocks(tag, start, count, data, null);
        }

        /// <summary>
        /// Writes count blocks taken from data, starting at block start, chunked by
        /// MaxWriteBlockCount.
        /// </summary>
        public void WriteBlocks(IDataModelTag tag, int start, int count, byte[] data, EpcSelectionMask selectionMask)
        {
            // In internal-memory mode the whole range is copied into _data first, without
            // chunking. The write then still goes to a delegate, so if no write delegate is set,
            // DeviceException is thrown after the buffer has already changed.
            if (this._useMemoryHandler)
            {
                this.WriteBlocksToMemory(tag, start, count, data);
            }
            // Chunks are cut from data by byte offset, so data needs at least count * BlockSize
            // bytes.
            if (count > this.MaxWriteBlockCount)
            {
                //to multiple writes
                DataBuffer buffer = new DataBuffer(data);
                int localCount;
                int remainToWrite = count;
                int remainOffset = 0;
                while (remainToWrite > 0)
                {
                    // Example: with BlockSize 4, count 10 and limit 4, bytes 0-15 go to block
                    // start, 16-31 to start+4, and 32-39 to start+8.
                    localCount = remainToWrite > this.MaxWriteBlockCount ? this.MaxWriteBlockCount : remainToWrite;
                    // The plain delegate wins when both are set. The mask reaches only the
                    // selection delegate.
                    if (this.WriteUserMemoryBlocksHandler != null)
                    {
                        this.WriteUserMemoryBlocksHandler(tag, start + remainOffset, localCount, buffer.GetContent(remainOffset * BlockSize, localCount * BlockSize));
                    }
                    else if (this.WriteUserMemoryBlocksWithSelectionHandler != null)
                    {
                        this.WriteUserMemoryBlocksWithSelectionHandler(tag, start + remainOffset, localCount, buffer.GetContent(remainOffset * BlockSize, localCount * BlockSize), selectionMask);
                    }
                    else
                    {
                        throw new DeviceException("Both WriteMemoryBank and WriteMemoryBankWithSelection handler are null, can't call any memory handler");
                    }
                    remainOffset += localCount;
                    remainToWrite -= localCount;
                }
            }
            else
            {
                // The single call passes data on unchanged, without checking its length against
                // count.
                if (this.WriteUserMemoryBlocksHandler != null)
                {
                    this.WriteUserMemoryBlocksHandler(tag, start, count, data);
                }
                else if (this.WriteUserMemoryBlocksWithSelectionHandler != null)
                {
                    this.WriteUserMemoryBlocksWithSelectionHandler(tag, start, count, data, selectionMask);
                }
                else
                {
                    throw new DeviceException("Both WriteMemoryBank and WriteMemoryBankWithSelection handler are null, can't call any memory handler");
                }
            }
        }

        /// <summary>
        /// Same chunking as ReadBlocks. The bank is passed through and offset is counted in blocks.
        /// </summary>
        public byte[] ReadBankBlocks(IDataModelTag tag, EpcMemoryBank bank, int offset, int count)
        {
            if (this.ReadMemoryBankHandler != null)
            {
                if (count > this.MaxReadBlockCount)
                {
                    //do multiple reads
                    DataBuffer buffer = new DataBuffer();
                    int localCount;
                    int remainToRead = count;
                    int remainOffset = 0;
                    while (remainToRead > 0)
                    {
                        localCount = remainToRead > this.MaxReadBlockCount ? this.MaxReadBlockCount : remainToRead;
                        buffer.AppendByteArray(this.ReadMemoryBankHandler(tag, bank, offset + remainOffset, localCount));
                        remainOffset += localCount;
                        remainToRead -= localCount;
                    }
                    return buffer.Content;
                }
                else
                {
                    return this.ReadMemoryBankHandler(tag, bank, offset, count);
                }
            }
            // Unlike user-memory reads, bank reads have no internal fallback.
            throw new NotSupportedException("Reading memory bank " + bank + " from tag " + tag.Identifier + " is not supported!");
        }

        /// <summary>
        /// Uses only the plain bank delegate. A set selection delegate is not tried here.
        /// </summary>
        public void WriteBankBlocks(IDataModelTag tag, EpcMemoryBank bank, int offset, int count, byte[] data)
        {
            if (this.WriteMemoryBankHandler != null)
            {
                // Cuts data by byte offset as WriteBlocks does, so data needs count * BlockSize
                // bytes.
                if (count > this.MaxWriteBlockCount)
                {
                    //to multiple writes
                    DataBuffer buffer = new DataBuffer(data);
                    int localCount;
                    int remainToWrite = count;
                    int remainOffset = 0;
                    while (remainToWrite > 0)
                    {
                        localCount = remainToWrite > this.MaxWriteBlockCount ? this.MaxWriteBlockCount : remainToWrite;
                        this.WriteMemoryBankHandler(
                            tag, bank, offset + remainOffset, localCount, buffer.GetContent(remainOffset * BlockSize, localCount * BlockSize));
                        remainOffset += localCount;
                        remainToWrite -= localCount;
                    }
                }
                else
                {
                    this.WriteMemoryBankHandler(tag, bank, offset, count, data);
                }
            }
            else
            {
                throw new NotSupportedException("Writing memory bank " + bank + " to tag " + tag.Identifier + " is not supported!");
            }
        }

        /// <summary>
        /// The mask chooses the delegate: null uses the plain bank delegate, non-null uses the
        /// selection one. There is no fallback between them.
        /// </summary>
        public void WriteBankBlocks(IDataModelTag tag, EpcMemoryBank bank, int offset, int count, byte[] data, EpcSelectionMask selectionMask)
        {
            // Only the delegate the mask selects is checked. For example, a non-null mask with
            // only the plain delegate set throws NotSupportedException.
            if (((selectionMask == null) && (this.WriteMemoryBankHandler != null)) ||
                ((selectionMask != null) && (this.WriteMemoryBankWithSelectionHandler != null)))
            {
                if (count > this.MaxWriteBlockCount)
                {
                    //to multiple writes
                    DataBuffer buffer = new DataBuffer(data);
                    int localCount;
                    int remainToWrite = count;
                    int remainOffset = 0;
                    while (remainToWrite > 0)
                    {
                        localCount = remainToWrite > this.MaxWriteBlockCount ? this.MaxWriteBlockCount : remainToWrite;

                        // Tested on each chunk, but the mask does not change, so every chunk goes
                        // to the same delegate.
                        if (selectionMask == null)
                        {
                            this.WriteMemoryBankHandler(tag,
                                                        bank,
                                                        offset + remainOffset,
                                                        localCount,
                                                        buffer.GetContent(remainOffset * BlockSize, localCount * BlockSize));
                        }
                        else
                        {
                            this.WriteMemoryBankWithSelectionHandler(tag,
                                                        bank,
                                                        offset + remainOffset,
                                                        localCount,
                                                        buffer.GetContent(remainOffset * BlockSize, localCount * BlockSize),
                                                        selectionMask);
                        }

                        remainOffset += localCount;
                        remainToWrite -= localCount;
                    }
                }
                else if (selectionMask == null)
                {
                    this.WriteMemoryBankHandler(tag, bank, offset, count, data);
                }
                else
                {
                    this.WriteMemoryBankWithSelectionHandler(tag, bank, offset, count, data, selectionMask);
                }
            }
            else
            {
                throw new NotSupportedException("Writing memory bank " + bank + " to tag " + tag.Identifier + " is not supported!");
            }
        }

        /// <summary>
        /// Register access passes straight to the delegate, with no chunking and no retry.
        /// </summary>
        public byte ReadAFI(IDataModelTag tag)
        {
            if (this.ReadAFIHandler != null)
            {
                return this.ReadAFIHandler(tag);
            }
            else
            {
                throw new NotSupportedException("Reading the AFI register from tag " + tag.Identifier + " is not supported!");
            }
        }

        public byte ReadDSFI(IDataModelTag tag)
        {
            if (this.ReadDSFIHandler != null)
            {
                return this.ReadDSFIHandler(tag);
            }
            else
            {
                throw new NotSupportedException("Reading the DSFI register from tag " + tag.Identifier + " is not supported!");
            }
        }

        public void WriteAFI(IDataModelTag tag, byte AFI)
        {
            if (this.WriteAFIHandler != null)
            {
                this.WriteAFIHandler(tag, AFI);
            }
            else
            {
                throw new NotSupportedException("Writing the AFI register to tag " + tag.Identifier + " is not supported!");
            }
        }

        public void WriteDSFI(IDataModelTag tag, byte DSFI)
        {
            if (this.WriteDSFIHandler != null)
            {
                this.WriteDSFIHandler(tag, DSFI);
            }
            else
            {
                throw new NotSupportedException("Writing the DSFI register to tag " + tag.Identifier + " is not supported!");
            }
        }

        /// <summary>
        /// Copies count * BlockSize bytes from the start of data into _data at byte start *
        /// BlockSize. Array.Copy throws ArgumentException if either array is too short for that
        /// range.
        /// </summary>
        private void WriteBlocksToMemory(IDataModelTag tag, int start, int count, byte[] data)
        {
            Array.Copy(data, 0, this._data, start * this.BlockSize, count * this.BlockSize);
        }

        /// <summary>
        /// Returns a new array, so callers cannot change _data through the result.
        /// </summary>
        private byte[] ReadBlocksFromMemory(IDataModelTag tag, int start, int count)
        {
            byte[] buffer = new byte[count * this.BlockSize];
            // A range beyond the end of _data makes Array.Copy throw ArgumentException.
            Array.Copy(this._data, start * this.BlockSize, buffer, 0, buffer.Length);
            return buffer;
        }

        /// <summary>
        /// Reads a memory bank, retrying on failure.
        /// </summary>
        /// <param name="handler">The handler.</param>
        /// <param name="tag">The tag.</param>
        /// <param name="bank">The bank.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="length">The length.</param>
        /// <param name="retries">The retries.</param>
        /// <returns></returns>
        public static byte[] MemoryReadRetry(Func<IDataModelTag, EpcMemoryBank, int, int, byte[]> handler,
                                             IDataModelTag tag,
                                             EpcMemoryBank bank,
                                             int offset,
                                             int length,
                                             ushort retries)
        {
            // The lock is held across every attempt and handler call, so a slow or repeatedly
            // failing call blocks the other retry helpers on every instance.
            lock (_syncLock)
            {
                Exception ex = null;
                // The loop allows up to retries + 1 attempts, so retries 0 means one attempt and
                // retries 2 means three.
                ushort failedAttempts = 0;
                bool success = false;
                do
                {
                    _statLogger.Debug("Starting read worker delegate");
                    try
                    {
                        // Returns on the first call that does not throw. The lock statement
                        // releases the lock on the way out.
                        return handler(tag, bank, offset, length);
                    }
                    catch (Exception error)
                    {
                        // Every exception type is caught and counted. Only the most recent one is
                        // kept.
                        ex = error;
                        ++failedAttempts;
                    }
                } while (failedAttempts <= retries && !success);
                if (!success)
                {
                    _statLogger.Debug("Max number of retries reached");
                    // Rethrows the last caught exception. Using throw ex resets its stack trace to
                    // this line.
                    throw ex;
                }

                return null;
            }
        }

        /// <summary>
        /// Writes a memory bank, retrying on failure.
        /// </summary>
        /// <param name="handler">The handler.</param>
        /// <param name="tag">The tag.</param>
        /// <param name="bank">The bank.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="count">The count.</param>
        /// <param name="data">The data.</param>
        /// <param name="retries">The retries.</param>
        public static void MemoryWriteRetry(Action<IDataModelTag, EpcMemoryBank, int, int, byte[]> handler,
                                     IDataModelTag tag,
                                     EpcMemoryBank bank,
                                     int offset,
                                     int count,
                                     byte[] data,
                                     ushort retries)
        {
            // Shares _syncLock with the read helper and the selection write helper.
            lock (_syncLock)
            {
                Exception ex = null;
                ushort failedAttempts = 0;
                bool success = false;
                do
                {
                    _statLogger.Debug("Starting write worker delegate");
                    try
                    {
                        handler(tag, bank, offset, count, data);
                        // Ends the loop after the first call that does not throw. For example,
                        // retries 2 with two failures and then a success makes three calls and
                        // returns normally.
                        success = true;
                    }
                    catch (Exception error)
                    {
                        ex = error;
                        ++failedAttempts;
                    }
                } while (failedAttempts <= retries && !success);
                if (!success)
                {
                    _statLogger.Debug("Max number of retries reached");
                    // Rethrows the last failure. Its stack trace now starts here.
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Writes a memory bank with an EPC selection mask, retrying on failure.
        /// </summary>
        /// <param name="handler">The handler.</param>
        /// <param name="tag">The tag.</param>
        /// <param name="bank">The bank.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="count">The count.</param>
        /// <param name="data">The data.</param>
        /// <param name="retries">The retries.</param>
        /// <param name="selectionMask">The selection mask.</param>
        public static void MemoryWriteWithSelectionRetry(Action<IDataModelTag, EpcMemoryBank, int, int, byte[], EpcSelectionMask> handler,
                                     IDataModelTag tag,
                                     EpcMemoryBank bank,
                                     int offset,
                                     int count,
                                     byte[] data,
                                     ushort retries,
                                     EpcSelectionMask selectionMask)
        {
            // Same retry loop as MemoryWriteRetry, with the selection mask passed on every
            // attempt.
            lock (_syncLock)
            {
                Exception ex = null;
                ushort failedAttempts = 0;
                bool success = false;
                do
                {
                    _statLogger.Debug("Starting write worker delegate");
                    try
                    {
                        handler(tag, bank, offset, count, data, selectionMask);
                        success = true;
                    }
                    catch (Exception error)
                    {
                        ex = error;
                        ++failedAttempts;
                    }
                } while (failedAttempts <= retries && !success);
                if (!success)
                {
                    _statLogger.Debug("Max number of retries reached");
                    throw ex;
                }
            }
        }
    }
}
