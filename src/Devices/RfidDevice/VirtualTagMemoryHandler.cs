/*
 * Keeps a byte array as the memory of a tag without physical memory, and builds a TagMemoryHandler
 * whose user-memory delegates copy blocks in and out of that array.
 */
using System;
using Connect.Core.Tag;

namespace Connect.Core.Devices.RfidDevice
{
    /// <summary>
    /// A simple user memory handler for virtual tags (non-physical tags without a given tag memory)
    /// </summary>
    public class VirtualTagMemoryHandler
    {
        private byte[] data;
        private int blockSize;
        
        public VirtualTagMemoryHandler(int memorySize, int blockSize)
        {
            this.data = new byte[memorySize];
            this.blockSize = blockSize;
        }

        /// <summary>
        /// A block size of 1 makes offsets and counts plain byte positions.
        /// </summary>
        public VirtualTagMemoryHandler(int memorySize)
            : this(memorySize, 1)
        {
        }

        public TagMemoryHandler GetTagMemoryHandler()
        {
            // Int32.MaxValue limits mean requests are never chunked. Because a read delegate is
            // given, the handler does not use its own internal buffer.
            return new TagMemoryHandler(this.ReadBlocks, this.WriteBlocks, this.blockSize, Int32.MaxValue, Int32.MaxValue);
        }

        public byte[] TagMemory
        {
            get
            {
                // The delegates read this field at call time, so setting TagMemory also changes
                // what existing handlers see.
                return this.data;
            }
            set
            {
                this.data = value;
            }
        }


        private byte[] ReadBlocks(IDataModelTag tag, int start, int count)
        {
            byte[] buffer = new byte[count * this.blockSize];
            Array.Copy(this.data, start * this.blockSize, buffer, 0, buffer.Length);
            return buffer;
        }

        private void WriteBlocks(IDataModelTag tag, int start, int count, byte[] data)
        {
            Array.Copy(data, 0, this.data, start * this.blockSize, count * this.blockSize);
        }
    }
}
