/*
 * Tests tag field mapping over a paged virtual memory, and the power and connection reporting of
 * antenna sources. The first test builds a model whose two one-byte fields share a two-byte page.
 * It writes only the changed field through DoTMapper, then checks that the neighbouring byte and
 * the next page keep their values and read back into a fresh tag. The second test builds two
 * AntennaSources from one configuration but with different delegates, then checks their power,
 * their connection state and the text of a collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Connect.Core.DataModel;
using Connect.Core.Devices;
using Connect.Core.Devices.RfidDevice;
using Connect.Core.Tag;
using Xunit;
using Model = Connect.Core.DataModel.DataModel;

namespace Connect.Core.Tests
{
    public class RfidCoreTests
    {
        /// <summary>
        /// Offset and length count bytes: Count at offset 2 with length 2 reads memory bytes 2 and
        /// 3.
        /// </summary>
        public static DataModelVariable Variable(string name, NativeDataType type, int length, int offset)
        {
            return new DataModelVariable
            {
                Name = name, CanWrite = true, DataModelVariableType = DataModelVariableType.UserMemory,
                Length = length, NativeDataType = type, Offset = offset
            };
        }

        // Low and High share page 0 (block size 2); Count fills page 1.
        private static Model SharedPageModel()
        {
            return new Model
            {
                Name = "Shared", ByteOrder = ModelByteOrder.BigEndian,
                Variables = new List<DataModelVariable>
                {
                    Variable("Low", NativeDataType.UInt8, 1, 0),
                    Variable("High", NativeDataType.UInt8, 1, 1),
                    Variable("Count", NativeDataType.UInt16, 2, 2)
                }
            };
        }

        /// <summary>
        /// Each call makes a new tag with the same identifier, so the read-back tag holds nothing
        /// written through the first one.
        /// </summary>
        private static DataModelTag Tag(Model model)
        {
            return new DataModelTag(ETransponderType.EPC_GEN2, new Uid64Identifier(1), null) { DataModel = model };
        }

        [Fact]
        public void DoTMapper_writes_only_the_given_fields_and_keeps_the_bytes_they_share_a_page_with()
        {
            // Eight bytes with block size 2, so Low and High share page 0 and Count fills page 1.
            var memory = new VirtualTagMemoryHandler(8, 2);
            memory.TagMemory = new byte[] { 0x11, 0x22, 0x33, 0x44, 0, 0, 0, 0 };
            var handler = memory.GetTagMemoryHandler();
            var tag = Tag(SharedPageModel());
            // Only Low is changed, so GetDirtyFields gives the mapper that one field.
            tag.Fields["Low"].Value = "85";

            new DoTMapper().WriteFields(handler, tag, tag.Fields.GetDirtyFields());

            // Byte 0 becomes 85 while High's 0x22 in the same page stays, so the page write keeps
            // the bytes of fields that were not written.
            Assert.Equal(new byte[] { 85, 0x22, 0x33, 0x44 }, memory.TagMemory.Take(4));

            var readBack = Tag(SharedPageModel());
            new DoTMapper().ReadAllFields(handler, readBack);
            Assert.Equal(85, Convert.ToInt32(readBack.Fields["Low"].Value));
            Assert.Equal(0x22, Convert.ToInt32(readBack.Fields["High"].Value));
            // The model is big-endian, so bytes 0x33, 0x44 give 0x3344.
            Assert.Equal(0x3344, Convert.ToInt32(readBack.Fields["Count"].Value));
        }

        [Fact]
        public void AntennaSource_reports_power_and_state_through_its_delegates()
        {
            var connected = true;
            var config = new AntennaSourceConfiguration("Ant2", 2, 100, true, true, TimeSpan.FromSeconds(10),
                TimeSpan.FromSeconds(10), TimeSpan.Zero, 0, 300, null);
            // The probe reports antenna 2 as connected, and only while connected is true.
            Func<int, bool> probe = id => id == 2 && connected;
            var measured = new AntennaSource(new AntennaSourceParameters(null, config, true, true, null, TimeSpan.FromSeconds(10),
                TimeSpan.FromSeconds(10), TimeSpan.Zero, null, null, probe, null, id => (short)(id * 100), null, 4, false, 0));
            var configured = new AntennaSource(new AntennaSourceParameters(null, config, false, true, null, TimeSpan.FromSeconds(10),
                TimeSpan.FromSeconds(10), TimeSpan.Zero, null, null, id => false, null, null, null, 4, false, 0));

            // The measured source takes its power from the delegate, 2 * 100 = 200; the configured
            // one reports the configuration's 100.
            Assert.Equal(200, measured.RfPower);
            Assert.Equal(100, configured.RfPower);
            // No connection is reported before ConnectionGuard.Connect runs, even though the probe
            // would say connected.
            Assert.Equal(ConnectionGuard.State.None, measured.GetAntennaState);

            measured.ConnectionGuard.Connect();
            Assert.True((measured.GetAntennaState & ConnectionGuard.State.Connected) != 0);
            // The configured source's probe always returns false, so Connect throws and the
            // Connected flag stays clear.
            Assert.Throws<DeviceException>(() => configured.ConnectionGuard.Connect());
            Assert.False((configured.GetAntennaState & ConnectionGuard.State.Connected) != 0);

            var antennas = new AntennaSourceCollection();
            antennas.Add(measured);
            // The collection text starts with each source's name, power and state.
            Assert.StartsWith("Antenna: Ant2, RFPower: 200, State: Connected", antennas.ToString());
            measured.ConnectionGuard.Dispose();
        }
    }
}
