/*
 * Tests TagMemoryHandler against delegates backed by a 32-byte array in which byte i holds i. Read
 * and Write log each call as bank number, start block and count, and map block n to bytes 2n and
 * 2n+1. This lets the tests check both the bytes that move and how requests are split into calls.
 * Handler returns a handler whose calls, as the logged splits show, carry at most two blocks each.
 * The other tests build a RAM-backed handler and a mask-aware handler, and exercise the static
 * retry helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Connect.Core.Devices.RfidDevice;
using Connect.Core.Tag;
using Xunit;

namespace Connect.Core.Tests
{
    public class TagMemoryHandlerTests
    {
        private readonly IDataModelTag _tag = new DataModelTag(ETransponderType.EPC_GEN2, new Uid64Identifier(7), null);
        /// <summary>
        /// Byte i holds i, so block b reads back as the values 2b and 2b+1.
        /// </summary>
        private readonly byte[] _memory = Enumerable.Range(0, 32).Select(i => (byte)i).ToArray();
        private readonly List<string> _calls = new List<string>();

        private byte[] Read(IDataModelTag tag, EpcMemoryBank bank, int start, int count)
        {
            // An entry such as "R3:3+2" means: read bank 3, start block 3, 2 blocks. The log shows
            // User as 3, TID as 2 and EPC as 1.
            _calls.Add("R" + (int)bank + ":" + start + "+" + count);
            return _memory.Skip(start * 2).Take(count * 2).ToArray();
        }

        private void Write(IDataModelTag tag, EpcMemoryBank bank, int start, int count, byte[] data)
        {
            _calls.Add("W" + (int)bank + ":" + start + "+" + count);
            Array.Copy(data, 0, _memory, start * 2, count * 2);
        }

        private TagMemoryHandler Handler()
        {
            // The first two delegates are fixed to the User bank; the next two take the bank as an
            // argument.
            return new TagMemoryHandler((t, s, c) => Read(t, EpcMemoryBank.User, s, c), (t, s, c, d) => Write(t, EpcMemoryBank.User, s, c, d), Read, Write, 2, 2, 2);
        }

        [Fact]
        public void Chunked_reads_and_writes_land_at_the_right_blocks_with_the_right_bytes()
        {
            var handler = Handler();
            var data = new byte[] { 90, 91, 92, 93, 94, 95, 96, 97, 98, 99 };

            // Five blocks from block 3 are bytes 6 to 15, fetched as 3+2, 5+2 and 7+1.
            Assert.Equal(Enumerable.Range(6, 10).Select(i => (byte)i), handler.ReadBlocks(_tag, 3, 5));
            Assert.Equal(Enumerable.Range(2, 6).Select(i => (byte)i), handler.ReadBankBlocks(_tag, EpcMemoryBank.TID, 1, 3));
            // Five blocks from block 1 cover bytes 2 to 11, written as 1+2, 3+2 and 5+1.
            handler.WriteBlocks(_tag, 1, 5, data);
            Assert.Equal(data, _memory.Skip(2).Take(10));
            // Three EPC blocks from block 10 are bytes 20 to 25, split as 10+2 and 12+1.
            handler.WriteBankBlocks(_tag, EpcMemoryBank.EPC, 10, 3, data.Take(6).ToArray());
            Assert.Equal(data.Take(6), _memory.Skip(20).Take(6));

            Assert.Equal(new[] { "R3:3+2", "R3:5+2", "R3:7+1", "R2:1+2", "R2:3+1", "W3:1+2", "W3:3+2", "W3:5+1", "W1:10+2", "W1:12+1" }, _calls);
        }

        [Fact]
        public void A_selection_mask_needs_the_selection_handler_and_no_mask_the_plain_one()
        {
            var mask = new EpcSelectionMask { MemoryBank = EpcMemoryBank.EPC, BitPointer = 32, BitLength = 8, Mask = new byte[] { 0x30 } };
            EpcSelectionMask seen = null;
            var plain = Handler();
            // This handler has no plain write delegate, only a bank write that also receives the
            // mask.
            var selecting = new TagMemoryHandler(null, (Action<IDataModelTag, int, int, byte[], EpcSelectionMask>)null, Read,
                (t, b, s, c, d, m) => { seen = m; Write(t, b, s, c, d); }, 2, 2, 2);

            // Each handler refuses the kind of write it has no delegate for: the plain one refuses
            // a mask, and the selecting one refuses a write without a mask.
            Assert.Throws<NotSupportedException>(() => plain.WriteBankBlocks(_tag, EpcMemoryBank.User, 0, 1, new byte[2], mask));
            plain.WriteBankBlocks(_tag, EpcMemoryBank.User, 0, 1, new byte[] { 7, 7 }, null);
            selecting.WriteBankBlocks(_tag, EpcMemoryBank.User, 1, 1, new byte[] { 8, 8 }, mask);
            Assert.Throws<NotSupportedException>(() => selecting.WriteBankBlocks(_tag, EpcMemoryBank.User, 0, 1, new byte[2]));

            Assert.Same(mask, seen);
            // Block 0 was written through the plain handler and block 1 through the selecting one.
            Assert.Equal(new byte[] { 7, 7, 8, 8 }, _memory.Take(4));
        }

        [Fact]
        public void Without_a_read_handler_the_memory_is_kept_in_ram_and_register_handlers_are_required()
        {
            // Without a read delegate the handler keeps the memory in TagMemory and still passes
            // writes to the write delegate.
            var ram = new TagMemoryHandler(null, (t, s, c, d) => Write(t, EpcMemoryBank.User, s, c, d), 2, 4, 4);

            ram.TagMemory = new byte[8];
            ram.WriteBlocks(_tag, 1, 2, new byte[] { 1, 2, 3, 4 });

            // Blocks 1 and 2 land at bytes 2 to 5, and the read is served from RAM, since only the
            // write appears in the log.
            Assert.Equal(new byte[] { 0, 0, 1, 2, 3, 4, 0, 0 }, ram.ReadBlocks(_tag, 0, 4));
            Assert.Equal(new[] { "W3:1+2" }, _calls);
            // A handler that has a read delegate rejects setting TagMemory.
            Assert.Throws<InvalidOperationException>(() => Handler().TagMemory = new byte[8]);
            Assert.Throws<NotSupportedException>(() => ram.ReadAFI(_tag));
            Assert.Throws<NotSupportedException>(() => ram.ReadDSFI(_tag));
            Assert.Throws<NotSupportedException>(() => ram.WriteAFI(_tag, 1));
            Assert.Throws<NotSupportedException>(() => ram.WriteDSFI(_tag, 1));
            Assert.Throws<NotSupportedException>(() => ram.ReadBankBlocks(_tag, EpcMemoryBank.User, 0, 1));
        }

        [Fact]
        public void The_retry_helpers_try_retries_plus_one_times_and_rethrow_the_last_failure()
        {
            // The read fails twice and then returns 42.
            var failures = 2;
            Func<IDataModelTag, EpcMemoryBank, int, int, byte[]> flakyRead = (t, b, s, c) =>
            {
                if (failures-- > 0) throw new InvalidOperationException("try " + failures);
                return new byte[] { 42 };
            };
            var writes = 0;
            Action<IDataModelTag, EpcMemoryBank, int, int, byte[]> failingWrite = (t, b, s, c, d) => { writes++; throw new TimeoutException(); };

            // With 2 retries there are three attempts, and the third one succeeds.
            Assert.Equal(new byte[] { 42 }, TagMemoryHandler.MemoryReadRetry(flakyRead, _tag, EpcMemoryBank.User, 0, 1, 2));
            failures = 2;
            // With 1 retry both attempts fail. The message is formed after the decrement, so the
            // attempts throw "try 1" and then "try 0", and the last one is rethrown.
            Assert.Equal("try 0", Assert.Throws<InvalidOperationException>(() => TagMemoryHandler.MemoryReadRetry(flakyRead, _tag, EpcMemoryBank.User, 0, 1, 1)).Message);
            Assert.Throws<TimeoutException>(() => TagMemoryHandler.MemoryWriteRetry(failingWrite, _tag, EpcMemoryBank.User, 0, 1, new byte[2], 3));
            // With 3 retries the write runs four times before the TimeoutException is rethrown.
            Assert.Equal(4, writes);
        }
    }
}
