/*
 * Converts between the SGTIN-96 representations by parsing any of them into one private Sgtin
 * value and then rendering that value at the requested level. Parse recognises the input form by
 * regex, takes the missing parts (the filter and the company prefix length) from the parameter
 * list, and rejects any taglength other than 96. Every parse path ends in the Sgtin constructor,
 * whose digit limits make each field fit its bit width when ToBinary packs 8+3+3+44+38 = 96 bits.
 * The engine keeps no instance state, only static tables.
 */
namespace Connect.Core.Tag
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Numerics;
    using System.Text.RegularExpressions;

    /// <summary>
    /// GS1 tag data translation for SGTIN-96: a 96-bit string, the tag URI
    /// urn:epc:tag:sgtin-96:F.C.I.S, the pure identity URI urn:epc:id:sgtin:C.I.S, the legacy
    /// gtin=G;serial=S and the element string (01)G(21)S. Parameters: taglength, filter,
    /// gs1companyprefixlength.
    /// </summary>
    public class TDTEngine
    {
        /// <summary>
        /// Eight header bits; FromBinary requires them as the prefix, and ToBinary writes them
        /// first.
        /// </summary>
        private const string Header = "00110000";
        /// <summary>
        /// Serials must stay below 2^38 = 274877906944.
        /// </summary>
        private const int SerialBits = 38;

        // Company prefix bits and digits for partitions 0..6; the item reference (indicator digit
        // first) has 13 - digits digits in the remaining 44 - bits bits.
        private static readonly int[] CompanyPrefixBits = { 40, 37, 34, 30, 27, 24, 20 };

        private static readonly TDTEngine _instance = new TDTEngine();

        private TDTEngine()
        {
        }

        public static TDTEngine Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Every input goes through Parse first, so any form converts to any other directly, e.g.
        /// urn:epc:tag:sgtin-96:3.0614141.812345.6789 at ELEMENT_STRING gives
        /// (01)80614141123458(21)6789.
        /// </summary>
        public string Translate(string input, List<KeyValuePair<string, string>> parameters, LevelTypeList level)
        {
            var sgtin = Parse(input, parameters);
            switch (level)
            {
                case LevelTypeList.BINARY:
                    return sgtin.ToBinary();
                case LevelTypeList.TAG_ENCODING:
                    return $"urn:epc:tag:sgtin-96:{sgtin.Filter}.{sgtin.CompanyPrefix}.{sgtin.ItemReference}.{sgtin.Serial}";
                // The pure identity URI drops the filter, so parsing it back needs the filter
                // parameter.
                case LevelTypeList.PURE_IDENTITY:
                    return $"urn:epc:id:sgtin:{sgtin.CompanyPrefix}.{sgtin.ItemReference}.{sgtin.Serial}";
                case LevelTypeList.LEGACY:
                    return $"gtin={sgtin.Gtin};serial={sgtin.Serial}";
                // Covers ELEMENT_STRING and any other level value.
                default:
                    return $"(01){sgtin.Gtin}(21){sgtin.Serial}";
            }
        }

        /// <summary>The parts of the SGTIN as named tokens: filter, gs1companyprefix, gtinprefix, checkdigit, serial.</summary>
        public Dictionary<string, string> TranslateToken(string input, List<KeyValuePair<string, string>> parameters, LevelTypeList level)
        {
            var sgtin = Parse(input, parameters);
            var gtin = sgtin.Gtin;
            // gtinprefix is the 13 digits before the check digit: the indicator, the company
            // prefix and the rest of the item reference.
            return new Dictionary<string, string>
            {
                { "filter", sgtin.Filter.ToString() },
                { "gs1companyprefix", sgtin.CompanyPrefix },
                { "gtinprefix", gtin.Substring(0, 13) },
                { "checkdigit", gtin.Substring(13) },
                { "serial", sgtin.Serial }
            };
        }

        private static Sgtin Parse(string input, List<KeyValuePair<string, string>> parameters)
        {
            // A missing or empty taglength is accepted; any other value, e.g. 198, throws.
            var taglength = Parameter(parameters, "taglength");
            if (taglength != null && taglength != "96")
                throw new EpcException("Only 96-bit SGTIN encodings are supported, not taglength " + taglength + ".");

            Match match;
            // Binary input must be exactly 96 characters of 0 and 1; any other bit string falls
            // through to the final exception.
            if (Regex.IsMatch(input, "^[01]{96}$"))
                return FromBinary(input);
            // All four tag URI fields come from the input, the filter included.
            if ((match = Regex.Match(input, @"^urn:epc:tag:sgtin-96:(\d+)\.(\d+)\.(\d+)\.(\d+)$")).Success)
                return new Sgtin(ParseFilter(match.Groups[1].Value), match.Groups[2].Value, match.Groups[3].Value, match.Groups[4].Value);
            // This URI has no filter, so the filter parameter must supply it.
            if ((match = Regex.Match(input, @"^urn:epc:id:sgtin:(\d+)\.(\d+)\.(\d+)$")).Success)
                return new Sgtin(RequiredFilter(parameters), match.Groups[1].Value, match.Groups[2].Value, match.Groups[3].Value);
            // If the legacy pattern fails, match is reassigned to the element string attempt; both
            // patterns put the GTIN in group 1 and the serial in group 2.
            if ((match = Regex.Match(input, @"^gtin=(\d{14});serial=(\d+)$")).Success
                || (match = Regex.Match(input, @"^\(01\)(\d{14})\(21\)(\d+)$")).Success)
                return FromGtin(match.Groups[1].Value, match.Groups[2].Value, parameters);
            throw new EpcException("'" + input + "' is no SGTIN-96 representation.");
        }

        private static Sgtin FromBinary(string bits)
        {
            // The regex has already ensured 96 binary characters, so every substring below is in
            // range.
            if (!bits.StartsWith(Header))
                throw new EpcException("Header " + bits.Substring(0, 8) + " is not the SGTIN-96 header " + Header + ".");
            // Layout: bits 0-7 header, 8-10 filter, 11-13 partition, from 14 the prefix and then
            // the item reference (44 bits together), 58-95 the serial.
            var filter = Convert.ToInt32(bits.Substring(8, 3), 2);
            var partition = Convert.ToInt32(bits.Substring(11, 3), 2);
            // Three bits allow 7, which has no table entry.
            if (partition >= CompanyPrefixBits.Length)
                throw new EpcException("Invalid SGTIN-96 partition " + partition + ".");
            // E.g. partition 5 reads 24 prefix bits as 7 digits, then 20 bits as a 6-digit item
            // reference.
            int prefixBits = CompanyPrefixBits[partition], prefixDigits = 12 - partition;
            // Padding restores leading zeros that the number loses, e.g. 614141 becomes 0614141 at
            // 7 digits.
            var prefix = Number(bits.Substring(14, prefixBits)).ToString().PadLeft(prefixDigits, '0');
            var itemReference = Number(bits.Substring(14 + prefixBits, 44 - prefixBits)).ToString().PadLeft(1 + partition, '0');
            // A value longer than its digit count cannot be padded down, e.g. partition 0 leaves 4
            // item bits, and 10 to 15 have two digits where one is allowed.
            if (prefix.Length != prefixDigits || itemReference.Length != 1 + partition)
                throw new EpcException("The SGTIN-96 company prefix or item reference exceeds its digits.");
            // The serial is the last 38 bits as a decimal, with no leading zeros.
            return new Sgtin(filter, prefix, itemReference, Number(bits.Substring(58)).ToString());
        }

        private static Sgtin FromGtin(string gtin, string serial, List<KeyValuePair<string, string>> parameters)
        {
            // E.g. 80614141123458 passes, since CheckDigit of its first 13 digits gives 8.
            if (CheckDigit(gtin.Substring(0, 13)) != gtin[13])
                throw new EpcException("The check digit of GTIN " + gtin + " is wrong.");
            int prefixLength;
            // Parameter gives null when the key is absent or empty, and TryParse fails on null, so
            // both cases throw here.
            if (!int.TryParse(Parameter(parameters, "gs1companyprefixlength"), out prefixLength))
                throw new EpcException("The parameter gs1companyprefixlength is needed to encode GTIN " + gtin + ".");
            if (prefixLength < 6 || prefixLength > 12)
                throw new EpcException("A GS1 company prefix has 6 to 12 digits, not " + prefixLength + ".");
            // Drops the indicator and check digit from the prefix: length 7 turns 80614141123458
            // into prefix 0614141 and item reference 8 + 12345 = 812345.
            return new Sgtin(RequiredFilter(parameters), gtin.Substring(1, prefixLength), gtin[0] + gtin.Substring(1 + prefixLength, 12 - prefixLength), serial);
        }

        private static string Parameter(List<KeyValuePair<string, string>> parameters, string key)
        {
            // A missing key yields a default pair whose Value is null; with duplicate keys the
            // first one wins.
            var value = parameters == null ? null : parameters.FirstOrDefault(p => p.Key == key).Value;
            return string.IsNullOrEmpty(value) ? null : value;
        }

        private static int RequiredFilter(List<KeyValuePair<string, string>> parameters)
        {
            var filter = Parameter(parameters, "filter");
            if (filter == null)
                throw new EpcException("The parameter filter is needed for the SGTIN-96 encoding.");
            return ParseFilter(filter);
        }

        private static int ParseFilter(string filter)
        {
            // Filters from parameters are not limited to digits, so bad text throws
            // FormatException and too many digits OverflowException here, not EpcException.
            var value = int.Parse(filter, CultureInfo.InvariantCulture);
            if (value > 7)
                throw new EpcException("The filter value " + filter + " does not fit 3 bits.");
            return value;
        }

        private static BigInteger Number(string bits)
        {
            // Reads the most significant bit first: 101 folds as ((0*2+1)*2+0)*2+1 = 5; BigInteger
            // holds the 40-bit prefix and 38-bit serial.
            return bits.Aggregate(BigInteger.Zero, (value, bit) => value * 2 + (bit - '0'));
        }

        private static string Bits(BigInteger value, int length)
        {
            var bits = string.Empty;
            // Takes the low bit each round and prepends it, giving exactly length characters, most
            // significant first; higher bits are dropped, e.g. Bits(5, 2) is 01, so only values
            // that fit the width keep their meaning.
            for (int i = 0; i < length; i++, value /= 2)
                bits = (value % 2 == 0 ? "0" : "1") + bits;
            return bits;
        }

        /// <summary>GS1 mod-10 check digit: weights 3 and 1 alternate, starting with 3 at the right.</summary>
        private static char CheckDigit(string digits)
        {
            var sum = digits.Reverse().Select((digit, i) => (digit - '0') * (i % 2 == 0 ? 3 : 1)).Sum();
            // For 8061414112345 the weighted sum is 102, giving (10 - 2) % 10 = 8; the outer
            // modulo turns a sum ending in 0 into check digit 0 rather than 10.
            return (char)('0' + (10 - sum % 10) % 10);
        }

        /// <summary>
        /// Every Parse path builds one of these, so its checks apply to every input form.
        /// </summary>
        private class Sgtin
        {
            public Sgtin(int filter, string companyPrefix, string itemReference, string serial)
            {
                // The prefix length fixes the partition as 12 - length, which must index the
                // table; the item reference takes the rest of the 13 digits. With these counts
                // each field fits its bits, e.g. 12 digits stay below 2^40.
                if (companyPrefix.Length < 6 || companyPrefix.Length > 12 || companyPrefix.Length + itemReference.Length != 13)
                    throw new EpcException("Company prefix " + companyPrefix + " and item reference " + itemReference + " need 6 to 12 and together 13 digits.");
                // A serial with a leading zero, other than 0 itself, is refused because 38 bits
                // store only the number, e.g. 007 fails and 7 passes.
                if (serial.Length > 1 && serial[0] == '0' || BigInteger.Parse(serial) >= BigInteger.One << SerialBits)
                    throw new EpcException("The serial " + serial + " does not fit the 38 bits of SGTIN-96.");
                Filter = filter;
                CompanyPrefix = companyPrefix;
                ItemReference = itemReference;
                Serial = serial;
            }

            public int Filter { get; private set; }

            public string CompanyPrefix { get; private set; }

            public string ItemReference { get; private set; }

            public string Serial { get; private set; }

            public string Gtin
            {
                get
                {
                    // The indicator digit, the first of the item reference, goes in front: 812345
                    // and 0614141 give 8061414112345 before the check digit.
                    var digits = ItemReference.Substring(0, 1) + CompanyPrefix + ItemReference.Substring(1);
                    return digits + CheckDigit(digits);
                }
            }

            public string ToBinary()
            {
                // E.g. a 7-digit prefix gives partition 5 and 24 prefix bits.
                int partition = 12 - CompanyPrefix.Length, prefixBits = CompanyPrefixBits[partition];
                // 8+3+3 bits, then prefix and item reference filling 44 bits, then 38 serial bits:
                // 96 in total.
                return Header + Bits(Filter, 3) + Bits(partition, 3) + Bits(BigInteger.Parse(CompanyPrefix), prefixBits)
                    + Bits(BigInteger.Parse(ItemReference), 44 - prefixBits) + Bits(BigInteger.Parse(Serial), SerialBits);
            }
        }
    }
}
