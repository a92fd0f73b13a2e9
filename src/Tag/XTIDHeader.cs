using System;

namespace Connect.Core.Tag
{
    /// <summary>
    /// XTID Header
    /// </summary>
    public class XTIDHeader
    {
        /// <summary>
        /// User byte[] to construct the XTIDHeader
        /// </summary>
        /// <param name="data">2 bytes data</param>
        public XTIDHeader(byte[] data)
        {
            //Extended Header Bit
            this.ExtendedHeader = (data[ 0 ] & 0x80) != 0;                          //1XXX XXXX

            // Bits 5, 4 and 3 of the second byte; bits of the first byte other than 0x80 are not
            // read.
            this.UMlockPermaLockSegment = (data[ 1 ] & 0x20) != 0;                  //XX1X XXXX
            this.BlockWriteBlockEraseSegment = (data[ 1 ] & 0x10) != 0;             //XXX1 XXXX
            this.OptionalCommandSupportSegment = (data[ 1 ] & 0x08) != 0;           //XXXX 1XXX

            // The low three bits of the second byte, below the segment flags.
            this.Serialization = ((UInt32)data[ 1 ]) & 0x07;
        }
        
        #region Public Properties

        public bool ExtendedHeader { get; set; }

        public bool UMlockPermaLockSegment { get; set; }

        public bool BlockWriteBlockEraseSegment { get; set; }

        public bool OptionalCommandSupportSegment { get; set; }

        public UInt32 Serialization { get; set; }
        #endregion
    }
}
