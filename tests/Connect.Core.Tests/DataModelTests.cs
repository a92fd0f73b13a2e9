/*
 * Covers DataModel sizing and cloning, DataModelMapper paging and byte conversion, and
 * FieldCollection state. Models come from the local Model helper, with variables built by
 * RfidCoreTests.Variable from a name, type, length and offset. Each mapper takes a model and a
 * second number, which the page numbers asserted below show acting as bytes per page. Mapping
 * variables are obtained only through GetMappingBlocks and then passed to MapDataToBytes or
 * MapBytesToData together with a byte buffer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Connect.Core.DataModel;
using Xunit;
using Model = Connect.Core.DataModel.DataModel;

namespace Connect.Core.Tests
{
    public class DataModelTests
    {
        /// <summary>
        /// Every model gets the name "M"; only the byte order and the variables vary.
        /// </summary>
        private static Model Model(ModelByteOrder order, params DataModelVariable[] variables)
        {
            return new Model { Name = "M", ByteOrder = order, Variables = variables.ToList() };
        }

        [Fact]
        public void DataModel_sizes_follow_its_variables_and_the_base_offset()
        {
            // A takes bytes 0–1 and B byte 2. Label is an Optical variable with no offset, so it
            // counts toward VariablesSize but not toward HighestUsedByte.
            var model = Model(ModelByteOrder.BigEndian,
                RfidCoreTests.Variable("A", NativeDataType.UInt16, 2, 0),
                RfidCoreTests.Variable("B", NativeDataType.UInt8, 1, 2),
                new DataModelVariable { Name = "Label", DataModelVariableType = DataModelVariableType.Optical, Length = 4, NativeDataType = NativeDataType.String });

            // HighestUsedByte is one past the last byte used: B at offset 2 with length 1 gives 3.
            Assert.Equal(3, model.HighestUsedByte);
            Assert.Equal(4, model.Size);
            // VariablesSize adds all lengths, including the Optical one: 2 + 1 + 4 = 7.
            Assert.Equal(7, model.VariablesSize);
            // BytesLeft is Size − BaseOffset − VariablesSize: 4 − 0 − 7 = −3.
            Assert.Equal(-3, model.BytesLeft);
            // Moving the base offset is refused while the variables already exceed Size.
            Assert.Throws<DataModelException>(() => model.BaseOffset = 1);

            model.Size = 12;
            // With Size 12 the shift is accepted: 12 − 4 − 7 = 1 byte left.
            model.BaseOffset = 4;
            Assert.Equal(4, model.BaseOffset);
            Assert.Equal(1, model.BytesLeft);
            model.BaseOffset = 0;
            Assert.Equal(0, model.BaseOffset);
        }

        [Fact]
        public void DataModel_Clone_copies_every_variable_independently()
        {
            var model = Model(ModelByteOrder.LittleEndian, RfidCoreTests.Variable("A", NativeDataType.UInt16, 2, 0), RfidCoreTests.Variable("B", NativeDataType.UInt8, 1, 2));

            // Clone copies each variable, so moving B in the clone to offset 6 leaves the original
            // at 2 and gives the clone a HighestUsedByte of 6 + 1 = 7.
            var clone = model.Clone();
            clone.Variables[1].Offset = 6;

            // Both variables are writeable because the helper's variables stay writeable unless
            // CanWrite is cleared, as at 271.
            Assert.Equal(new[] { "A", "B" }, clone.WriteVariables.Select(v => v.Name));
            Assert.Equal(2, model.Variables[1].Offset);
            Assert.Equal(7, clone.HighestUsedByte);
            Assert.Equal(ModelByteOrder.LittleEndian, clone.ByteOrder);
        }

        [Fact]
        public void GetMappingBlocks_splits_at_a_free_page_and_rescues_shared_pages_for_writes()
        {
            // With 4-byte pages, A (0–1) and B (2–3) share page 0, C (byte 12) sits on page 3, and
            // pages 1 and 2 are unused.
            var model = Model(ModelByteOrder.BigEndian,
                RfidCoreTests.Variable("A", NativeDataType.UInt16, 2, 0),
                RfidCoreTests.Variable("B", NativeDataType.UInt16, 2, 2),
                RfidCoreTests.Variable("C", NativeDataType.UInt8, 1, 12));
            var mapper = new DataModelMapper(model, 4);

            // The false flag asks for write blocks and true for read blocks. Names may be given in
            // any order.
            var write = mapper.GetMappingBlocks(new[] { "C", "A" }, false);
            var read = mapper.GetMappingBlocks(new[] { "A", "B" }, true);

            // The unused pages 1 and 2 split the write into two blocks. Page 0 must be rescued
            // because B's bytes share it with A, while C is alone on page 3, so its rescue list is
            // empty.
            Assert.Equal(2, write.Count);
            Assert.Equal((0, 0), (write[0].FirstPage, write[0].LastPage));
            Assert.Equal(new[] { 0 }, write[0].RescuePageList);
            Assert.Equal((3, 3), (write[1].FirstPage, write[1].LastPage));
            Assert.Empty(write[1].RescuePageList);
            var block = Assert.Single(read);
            // Read blocks carry no rescue list at all, not even an empty one.
            Assert.Null(block.RescuePageList);
            // B begins 2 bytes into its first page.
            Assert.Equal(2, block.MappingVariables[1].FirstPageOffset);
            Assert.Throws<DataModelException>(() => mapper.GetMappingBlocks(new[] { "Nope" }, true));

            // A and C on adjacent pages, B between them on both: both pages hold B's bytes.
            var between = Model(ModelByteOrder.BigEndian,
                RfidCoreTests.Variable("A", NativeDataType.UInt16, 2, 0),
                RfidCoreTests.Variable("B", NativeDataType.UInt32, 4, 2),
                RfidCoreTests.Variable("C", NativeDataType.UInt16, 2, 6));
            // Size 12 with base offset 4 places the 8 model bytes at 4–11, which are pages 4/4 = 1
            // through 11/4 = 2.
            between.Size = 12;
            between.BaseOffset = 4;
            var betweenMapper = new DataModelMapper(between, 4);
            Assert.Equal((1, 2), (betweenMapper.FirstPage, betweenMapper.LastPage));
            // Writing A and C without B touches both pages, and both hold B's bytes. Rescue
            // entries count from the mapper's FirstPage, so pages 1 and 2 appear as 0 and 1.
            Assert.Equal(new[] { 0, 1 }, Assert.Single(betweenMapper.GetMappingBlocks(new[] { "A", "C" }, false)).RescuePageList);
            // A covers bytes 0–3 and B sits at byte 3, so the overlap makes the constructor throw.
            Assert.Throws<DataModelException>(() => new DataModelMapper(
                Model(ModelByteOrder.BigEndian, RfidCoreTests.Variable("A", NativeDataType.UInt32, 4, 0), RfidCoreTests.Variable("B", NativeDataType.UInt8, 1, 3)), 4));
        }

        /// <summary>
        /// Each row gives a type, the byte length it is given and a value that must come back
        /// equal. The DateTime row shows that 4 bytes keep the time down to the second.
        /// </summary>
        public static IEnumerable<object[]> Values()
        {
            yield return new object[] { NativeDataType.String, 5, "ABC" };
            yield return new object[] { NativeDataType.String4Bit, 6, "12.5-" };
            yield return new object[] { NativeDataType.String6Bit, 8, "AB-7 Z" };
            yield return new object[] { NativeDataType.ByteArray, 3, new byte[] { 1, 2, 3 } };
            yield return new object[] { NativeDataType.Boolean, 1, true };
            yield return new object[] { NativeDataType.UInt8, 1, (byte)200 };
            yield return new object[] { NativeDataType.UInt16, 2, (ushort)0xBEEF };
            yield return new object[] { NativeDataType.UInt32, 4, 0xDEADBEEFu };
            yield return new object[] { NativeDataType.UInt64, 8, 0x0102030405060708ul };
            yield return new object[] { NativeDataType.Float, 4, 1.5f };
            yield return new object[] { NativeDataType.Double, 8, -2.25 };
            yield return new object[] { NativeDataType.Date, 4, new DateTime(2024, 3, 7) };
            yield return new object[] { NativeDataType.DateTime, 4, new DateTime(2020, 1, 2, 3, 4, 5) };
        }

        [Theory]
        [MemberData(nameof(Values))]
        public void MapDataToBytes_and_MapBytesToData_round_trip_in_both_byte_orders(NativeDataType type, int length, object value)
        {
            foreach (var order in new[] { ModelByteOrder.BigEndian, ModelByteOrder.LittleEndian })
            {
                // Placing X at offset 1 rather than 0 lets the check at 205 prove that writing
                // starts at the variable's offset.
                var mapper = new DataModelMapper(Model(order, RfidCoreTests.Variable("X", type, length, 1)), 4);
                var variable = mapper.GetMappingBlocks(new[] { "X" }, true)[0].MappingVariables[0];
                // The 16-byte buffer is larger than any length in Values plus the offset of 1.
                var buffer = new byte[16];

                mapper.MapDataToBytes(variable, value, buffer);

                Assert.Equal(value, mapper.MapBytesToData(variable, buffer));
                Assert.Equal(0, buffer[0]);
            }
        }

        [Fact]
        public void Numbers_are_laid_out_in_the_model_byte_order_and_dates_as_bcd()
        {
            var big = new DataModelMapper(Model(ModelByteOrder.BigEndian, RfidCoreTests.Variable("X", NativeDataType.UInt16, 2, 0)), 2);
            var little = new DataModelMapper(Model(ModelByteOrder.LittleEndian, RfidCoreTests.Variable("X", NativeDataType.UInt16, 2, 0)), 2);
            var date = new DataModelMapper(Model(ModelByteOrder.BigEndian, RfidCoreTests.Variable("D", NativeDataType.Date, 4, 0)), 2);
            var bigBytes = new byte[2];
            var littleBytes = new byte[2];
            var dateBytes = new byte[4];

            // The value is passed as text. 48879 is 0xBEEF, so this also checks that numeric
            // strings are parsed.
            big.MapDataToBytes(big.GetMappingBlocks(new[] { "X" }, true)[0].MappingVariables[0], "48879", bigBytes);
            little.MapDataToBytes(little.GetMappingBlocks(new[] { "X" }, true)[0].MappingVariables[0], "48879", littleBytes);
            // The date is written as BCD: day 07, month 03, then the year as 20 and 24.
            date.MapDataToBytes(date.GetMappingBlocks(new[] { "D" }, true)[0].MappingVariables[0], new DateTime(2024, 3, 7), dateBytes);

            Assert.Equal(new byte[] { 0xBE, 0xEF }, bigBytes);
            Assert.Equal(new byte[] { 0xEF, 0xBE }, littleBytes);
            Assert.Equal(new byte[] { 0x07, 0x03, 0x20, 0x24 }, dateBytes);

            // Numeric text uses "." whatever the machine culture.
            var culture = CultureInfo.CurrentCulture;
            // de-DE uses a comma as the decimal separator, so this shows that "1.5" and the field
            // text still parse with a dot.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var realModel = Model(ModelByteOrder.BigEndian, RfidCoreTests.Variable("F", NativeDataType.Float, 4, 0), RfidCoreTests.Variable("D", NativeDataType.Double, 8, 4));
                var real = new DataModelMapper(realModel, 4);
                var reals = real.GetMappingBlocks(new[] { "F", "D" }, true)[0].MappingVariables;
                var realBytes = new byte[12];
                var fields = new FieldCollection(realModel);
                // SetAll stores values as text (see the "7" at 276), so D reaches the mapper as
                // the field's string form of −2.25, formatted under de-DE.
                fields.SetAll(new Hashtable { { "D", -2.25 } });

                real.MapDataToBytes(reals[0], "1.5", realBytes);
                real.MapDataToBytes(reals[1], fields["D"].Value, realBytes);

                Assert.Equal(1.5f, real.MapBytesToData(reals[0], realBytes));
                Assert.Equal(-2.25, real.MapBytesToData(reals[1], realBytes));
            }
            finally
            {
                // Restoring the culture in finally keeps de-DE from leaking into later tests on
                // this thread.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void Illegal_characters_are_refused_and_an_invalid_bcd_date_reads_as_1970()
        {
            var mapper = new DataModelMapper(Model(ModelByteOrder.BigEndian,
                RfidCoreTests.Variable("S6", NativeDataType.String6Bit, 4, 0),
                RfidCoreTests.Variable("S4", NativeDataType.String4Bit, 2, 4),
                RfidCoreTests.Variable("D", NativeDataType.Date, 4, 6)), 2);
            var variables = mapper.GetMappingBlocks(new[] { "S6", "S4", "D" }, true)[0].MappingVariables;
            var buffer = new byte[10];

            // The Values rows show the 6-bit set taking capitals, digits, '-' and space; lower
            // case is refused.
            Assert.Throws<DataModelException>(() => mapper.MapDataToBytes(variables[0], "ab", buffer));
            // The Values rows show the 4-bit set taking digits, '.' and '-'; a letter is refused.
            Assert.Throws<DataModelException>(() => mapper.MapDataToBytes(variables[1], "1A", buffer));
            // With the BCD layout traced at 225, these bytes give day 32 and month 13, which is
            // not a real date.
            new byte[] { 0x32, 0x13, 0x20, 0x24 }.CopyTo(buffer, 6);
            Assert.Equal(new DateTime(1970, 1, 1), mapper.MapBytesToData(variables[2], buffer));
        }

        [Fact]
        public void FieldCollection_sets_known_fields_and_tracks_dirty_and_writeable_ones()
        {
            // Serial is read-only and starts at byte 2, after Lot.
            var readOnly = RfidCoreTests.Variable("Serial", NativeDataType.UInt32, 4, 2);
            readOnly.CanWrite = false;
            var fields = new FieldCollection(Model(ModelByteOrder.BigEndian, RfidCoreTests.Variable("Lot", NativeDataType.UInt16, 2, 0), readOnly));

            // SetAll skips the UID key without error, but any other unknown key throws, as at 279.
            fields.SetAll(new Hashtable { { "UID", "ignored" }, { "Lot", 7 } });

            Assert.Equal("7", fields["Lot"].Value);
            // Only Lot was set, so only Lot is dirty. Serial is excluded from the writeable list
            // because CanWrite is false.
            Assert.Equal(new[] { "Lot" }, fields.GetDirtyFields().Cast<Field>().Select(f => f.DataModelVariable.Name));
            Assert.Equal(new[] { "Lot" }, fields.GetWriteableFields().Cast<Field>().Select(f => f.DataModelVariable.Name));
            Assert.Throws<DataModelException>(() => fields.SetAll(new Hashtable { { "Nope", 1 } }));
            Assert.Throws<DataModelException>(() => fields["Nope"]);
            // The clone has its own fields: its new value and cleared dirty flags leave the
            // original "7" and its dirty flag unchanged.
            var clone = (FieldCollection)fields.Clone();
            clone["Lot"].Value = "8";
            clone.SetDirtyFlags(false);
            Assert.Equal("7", fields["Lot"].Value);
            Assert.True(fields["Lot"].Dirty);
            fields.SetDirtyFlags(false);
            Assert.Empty(fields.GetDirtyFields());
            // Values lists the fields in model order. Serial was never set and reads as 0u.
            Assert.Equal(new object[] { "7", 0u }, fields.Values.Cast<object>());
        }
    }
}
