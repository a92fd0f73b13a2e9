/*
 * Holds an EPC as bytes and keeps a bit-string copy in RawBinary, which feeds the GS1 text
 * properties. Their getters hand RawBinary, with TagLength as the taglength parameter, to
 * TDTEngine and ask for one level. Their setters go the other way: they translate the text to the
 * BINARY level and store the resulting bits through Data. Subclasses supply TagLength and Clone.
 */
namespace Connect.Core.Tag
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// An EPC: its bytes (Data), the same bits as text (RawBinary), and the GS1 representations that
    /// the tag data translation derives from RawBinary.
    /// </summary>
    public abstract class Epc : IIdentifier
    {
        /// <summary>
        /// Hex text as the caller last wrote it, kept only so HexValue can return the same
        /// spelling.
        /// </summary>
        protected string _hexValue;
        private byte[] _data;

        protected Epc()
        {
        }

        protected Epc(byte[] data)
        {
            Data = data;
        }

        /// <summary>Setting it keeps RawBinary in step.</summary>
        public byte[] Data
        {
            get { return _data; }
            protected set
            {
                _data = value;
                // Every Data assignment, the constructor's included, recomputes RawBinary, which
                // all GS1 getters translate from.
                RawBinary = Tools.BinTools.GetBinaryString(value, false);
            }
        }

        public string RawBinary { get; protected set; }

        public abstract int TagLength { get; }

        public virtual string GS1ElementString
        {
            get { return Translate(LevelTypeList.ELEMENT_STRING); }
            set { Encode(value); }
        }

        public virtual string TagUri
        {
            get { return Translate(LevelTypeList.TAG_ENCODING); }
            // URIs are unescaped first so percent escapes reach TDTEngine as plain characters; the
            // element string setter skips this step.
            set { Encode(EANUCCUtil.UnescapeURI(value)); }
        }

        public virtual string PureIdentityUri
        {
            get { return Translate(LevelTypeList.PURE_IDENTITY); }
            set { Encode(EANUCCUtil.UnescapeURI(value)); }
        }

        /// <summary>The hex text as last set when it still matches Data, else Data as hex.</summary>
        public virtual string HexValue
        {
            get
            {
                var hex = Tools.BinTools.GetHexString(Data);
                // The comparison ignores case, so text that differs from Data's hex only in letter
                // case is returned as written; once another setter has changed Data, the old text
                // no longer matches and is ignored.
                return string.Equals(_hexValue, hex, StringComparison.OrdinalIgnoreCase) ? _hexValue : hex;
            }
            set
            {
                Data = Tools.BinTools.GetBytesFromHexString(value);
                _hexValue = value;
            }
        }

        public abstract object Clone();

        public override string ToString()
        {
            return Tools.BinTools.GetHexString(Data);
        }

        public override bool Equals(object obj)
        {
            var other = obj as Epc;
            // Any Epc subtype with the same bytes counts as equal; the runtime type is not
            // compared.
            return other != null && Data.SequenceEqual(other.Data);
        }

        public override int GetHashCode()
        {
            // Hashes the hex text, so EPCs with equal bytes hash alike, as Equals requires.
            return ToString().GetHashCode();
        }

        private List<KeyValuePair<string, string>> TagLengthParameter()
        {
            return new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("taglength", TagLength.ToString()) };
        }

        private string Translate(LevelTypeList level)
        {
            return TDTEngine.Instance.Translate(RawBinary, TagLengthParameter(), level);
        }

        private void Encode(string value)
        {
            // TDTEngine renders the binary level as a string of 0 and 1, which is read big-endian
            // into bytes; the Data setter then refreshes RawBinary.
            Data = Tools.BinTools.GetBytesFromBinaryString(TDTEngine.Instance.Translate(value, TagLengthParameter(), LevelTypeList.BINARY), Tools.EEndianess.BigEndian);
        }
    }
}
