/*
 * Wraps EPC bytes that are not decoded into fields, exposing them as hex, a header byte and two
 * 48-bit numbers, with empty URIs.
 */
namespace Connect.Core.Tag
{
    using System;

    /// <summary>
    /// Represents an EPC for which we can not translate any information.
    /// </summary>
    public class UnknownEpc : Epc
    {
        internal UnknownEpc(byte[] raw)
            : base(raw)
        {
        }

        public ulong First6Bytes
        {
            get
            {
                // Bytes 0 to 5 are reversed into the low six places with two zero bytes on top, so
                // on a little-endian machine BitConverter reads them as a big-endian 48-bit
                // number; Data needs at least 6 bytes.
                byte[] data = new byte[] { Data[5], Data[4], Data[3], Data[2], Data[1], Data[0], 0, 0 };
                return BitConverter.ToUInt64(data, 0);
            }
        }

        public ulong Last6Bytes
        {
            get
            {
                // Same as First6Bytes for bytes 6 to 11, so Data must hold at least 12 bytes, as a
                // 96-bit EPC does.
                byte[] data = new byte[] { Data[11], Data[10], Data[9], Data[8], Data[7], Data[6], 0, 0 };
                return BitConverter.ToUInt64(data, 0);
            }
        }

        public override object Clone()
        {
            return new UnknownEpc(this.Data);
        }

        public override string HexValue
        {
            get
            {
                return Tools.BinTools.GetHexString(Data); 
            }

            set
            {
                base.HexValue = value;
            }
        }

        /// <summary>
        /// Length follows the stored bytes, so 12 bytes give 96 bits.
        /// </summary>
        public override int TagLength => Data.Length * 8;

        public byte HeaderByte
        {
            get
            {
                return Data[0]; 
            }
        }

        public override string TagUri
        {
            get
            {
                return "";
            }
        }

        public override string PureIdentityUri
        {
            get
            {
                return "";
            }
        }
    }
}
