/*
 * SGTIN-96 handling is checked against the GS1 example in three forms: tag URI, hex and GTIN plus
 * serial. Construction from each form must give the same EPC, and every setter must re-encode the
 * binary. Bad input is refused with EpcException. Each factory must build EPCs of its own header
 * and length, and EpcFactoryService must pick a factory by header byte, falling back to
 * UnknownEpc.
 */
using System;
using System.Linq;
using Connect.Core.Tag;
using Xunit;

namespace Connect.Core.Tests
{
    public class EpcTests
    {
        // The GS1 tag data standard's own SGTIN-96 example.
        private const string ExampleUri = "urn:epc:tag:sgtin-96:3.0614141.812345.6789";
        /// <summary>
        /// This is the example's 96 bits written as 24 hex digits.
        /// </summary>
        private const string ExampleHex = "3074257BF7194E4000001A85";
        /// <summary>
        /// This GTIN-14 is indicator 8, company prefix 0614141, item 12345 and check digit 8, all
        /// taken from the URI's "0614141.812345".
        /// </summary>
        private const string ExampleGtin = "80614141123458";

        [Fact]
        public void Sgtin96_from_the_tag_uri_gives_the_standard_binary_and_back()
        {
            var epc = new Sgtin96(ExampleUri);

            Assert.Equal(ExampleHex, epc.HexValue);
            Assert.Equal(ExampleUri, epc.TagUri);
            // The pure identity URI leaves out the filter and the bit length.
            Assert.Equal("urn:epc:id:sgtin:0614141.812345.6789", epc.PureIdentityUri);
            Assert.Equal("(01)" + ExampleGtin + "(21)6789", epc.GS1ElementString);
            Assert.Equal(ExampleGtin, epc.Gtin);
            Assert.Equal("0614141", epc.Gs1Companyprefix);
            Assert.Equal(3u, epc.Filter);
            Assert.Equal(6789ul, epc.SerialNumber);
        }

        [Fact]
        public void Sgtin96_from_its_parts_or_from_hex_is_the_same_epc()
        {
            // The arguments are filter, GTIN, company prefix length and serial. The length of 7
            // tells the encoder where the prefix ends inside the GTIN.
            var fromParts = new Sgtin96(3, ExampleGtin, 7, 6789);
            var fromHex = new Sgtin96(ExampleHex);

            Assert.Equal(ExampleHex, fromParts.HexValue);
            Assert.Equal(fromParts, fromHex);
            Assert.Equal(7, fromHex.CompanyPrefixLength);
            // Clone returns object, so it is cast back to Epc.
            Assert.Equal(ExampleUri, ((Epc)fromHex.Clone()).TagUri);
        }

        [Fact]
        public void Sgtin96_setters_decode_the_current_epc_change_their_part_and_encode_anew()
        {
            var epc = new Sgtin96(ExampleUri);
            // 6790 is 0x1A86, so only the last hex digit changes.
            epc.SerialNumber = 6790;
            Assert.Equal("3074257BF7194E4000001A86", epc.HexValue);
            epc.Filter = 1;
            Assert.Equal("3034257BF7194E4000001A86", epc.HexValue);
            // The prefix length stays 7, so the new prefix is digits 2–8 of the GTIN, "1234567".
            epc.Gtin = "01234567123455";
            Assert.Equal("30344B5A1C0C0E4000001A86", epc.HexValue);
            Assert.Equal("1234567", epc.Gs1Companyprefix);

            // A 12-digit prefix in the URI changes CompanyPrefixLength as well.
            epc.TagUri = "urn:epc:tag:sgtin-96:3.061414112345.8.6789";
            Assert.Equal("3060393243F1660000001A85", epc.HexValue);
            Assert.Equal(12, epc.CompanyPrefixLength);
            Assert.Equal("061414112345", epc.Gs1Companyprefix);
            // The filter is kept from the current EPC, so the tag URI still shows 3.
            epc.PureIdentityUri = "urn:epc:id:sgtin:0614141.812345.43";
            Assert.Equal("urn:epc:tag:sgtin-96:3.0614141.812345.43", epc.TagUri);
            epc.GS1ElementString = "(01)" + ExampleGtin + "(21)6789";
            Assert.Equal(ExampleUri, epc.TagUri);
            // Lower-case hex is accepted and read back as it was given.
            epc.HexValue = "3034257BF7194E4000001A85".ToLowerInvariant();
            Assert.Equal(1u, epc.Filter);
            Assert.Equal("3034257bf7194e4000001a85", epc.HexValue);
        }

        [Fact]
        public void Sgtin96_refuses_a_bad_check_digit_a_foreign_header_and_a_too_large_serial()
        {
            // The correct check digit for this GTIN is 8, so 9 is refused.
            var badCheckDigit = Assert.Throws<EpcException>(() => new Sgtin96(3, "80614141123459", 7, 6789));
            Assert.Contains("check digit", badCheckDigit.Message);

            // The header 0x35 is accepted when constructing and only rejected when the URI is
            // read.
            var foreignHeader = new Sgtin96("3574257BF7194E4000001A85");
            Assert.Throws<EpcException>(() => foreignHeader.TagUri);

            // The SGTIN-96 serial field has 38 bits, so 2^38 is one past the largest value.
            Assert.Throws<EpcException>(() => new Sgtin96(3, ExampleGtin, 7, 1ul << 38));
            // A prefix length of 13 is refused, while 7 and 12 are accepted above.
            Assert.Throws<EpcException>(() => new Sgtin96(3, ExampleGtin, 13, 6789));
        }

        [Theory]
        [InlineData(typeof(Sgtin96Factory), 0x30, 12)]
        [InlineData(typeof(Giai96Factory), 0x34, 12)]
        [InlineData(typeof(Gsrn96Factory), 0x2D, 12)]
        [InlineData(typeof(Gsrnp96Factory), 0x2E, 12)]
        [InlineData(typeof(Sgtin198Factory), 0x36, 25)]
        [InlineData(typeof(UnknownEpcFactory), -1, 12)]
        public void Each_factory_creates_epcs_of_its_scheme(Type factoryType, int header, int length)
        {
            var factory = (IEpcFactory)Activator.CreateInstance(factoryType);

            var epc = factory.CreateInstance();

            Assert.IsType(factory.EpcType, epc);
            Assert.Equal(length, epc.Data.Length);
            // TagLength is the byte count times 8, except for the 25-byte SGTIN-198, whose 200
            // bits carry 198.
            Assert.Equal(length * 8 == 200 ? 198 : length * 8, epc.TagLength);
            // UnknownEpcFactory has no fixed header, so it is marked −1 and the check is skipped.
            if (header >= 0)
                Assert.Equal(header, epc.Data[0]);
            Assert.Equal(epc, epc.Clone());
        }

        [Fact]
        public void EpcFactoryService_picks_the_factory_by_header_and_falls_back_to_UnknownEpc()
        {
            var service = EpcFactoryService.GetInstance();
            service.AddEpcService("Sgtin96Epc", new Sgtin96Factory());

            var sgtin = service.CreateEpc(Convert.FromHexString(ExampleHex));
            // None of the registered factories takes header 0xE2, so the service returns an
            // UnknownEpc.
            var unknown = (UnknownEpc)service.CreateEpc(Convert.FromHexString("E2801105200074C9D4B10A1F"));

            Assert.Equal(ExampleUri, Assert.IsType<Sgtin96>(sgtin).TagUri);
            // The 12 bytes split into two 48-bit numbers, the first six bytes and the last six.
            Assert.Equal(0xE28011052000ul, unknown.First6Bytes);
            Assert.Equal(0x74C9D4B10A1Ful, unknown.Last6Bytes);
            Assert.Equal("E2801105200074C9D4B10A1F", unknown.HexValue);
            Assert.Equal("", unknown.TagUri);
        }
    }
}
