/*
 * Models a 16-bit status word as one bool per bit, from TamperIndicator at 0x8000 down to
 * PSFAlarmBit at 0x0001. An instance can be built from flags, from a word, or from two bytes in
 * either order. ToUShort and ToBytes turn it back into a word. TamperIndicator,
 * ExternalSupplyIndicator, RFU2 and RFU3 have private setters, so only decoding sets them, and an
 * instance built from flags encodes those four bits as 0. Decoding a word and encoding it again
 * returns the same value.
 */
using Connect.Tools;
using Connect.Tools.Logging;

namespace Connect.Core.Devices.RfidDevice.ChipSpecific
{
    public class NXPG2iLPlus
    {
        private ILog _logger = LogManager.GetLogger( typeof( NXPG2iLPlus ) );

        /// <summary>
        /// Bits 0x8000 and 0x4000; these can be set only by decoding a word.
        /// </summary>
        public bool TamperIndicator { get; private set; }
        public bool ExternalSupplyIndicator { get; private set; }
        /// <summary>
        /// Freely settable flags at 0x0800, 0x0400 and, below, 0x0200, 0x0040, 0x0020, 0x0010,
        /// 0x0004, 0x0002 and 0x0001.
        /// </summary>
        public bool InvertOutput { get; set; }
        public bool TransparentMode { get; set; }

        public bool TransparentModeDataRaw { get; set; }

        public bool MaxBackscatterStrength { get; set; }
        public bool DigitalOutput { get; set; }
        public bool PrivacyMode { get; set; }
        public bool ProtectEPC { get; set; }
        public bool ProtectTID { get; set; }
        public bool PSFAlarmBit { get; set; }

        /// <summary>
        /// RFU2 and RFU3 are bits 0x2000 and 0x1000 and are set only by decoding. RFU7, RFU8 and
        /// RFU12 are bits 0x0100, 0x0080 and 0x0008 and can be set freely.
        /// </summary>
        public bool RFU2 { get; private set; }
        public bool RFU3 { get; private set; }
        public bool RFU7 { get; set; }
        public bool RFU8 { get; set; }
        public bool RFU12 { get; set; }

        /// <summary>
        /// Leaves RFU7, RFU8, DigitalOutput, RFU12 and the four decoded-only bits false. Example:
        /// with only privacyMode true, ToUShort gives 0x0010.
        /// </summary>
        public NXPG2iLPlus( bool invertOutput, bool transparentMode, bool transparentModeDataRaw, bool maxBackscatterStrength, bool privacyMode, bool protectEPC, bool protectTID, bool psfAlarmBit )
        {
            InvertOutput = invertOutput;
            TransparentMode = transparentMode;
            TransparentModeDataRaw = transparentModeDataRaw;
            MaxBackscatterStrength = maxBackscatterStrength;
            PrivacyMode = privacyMode;
            ProtectEPC = protectEPC;
            ProtectTID = protectTID;
            PSFAlarmBit = psfAlarmBit;
        }

        /// <summary>
        /// Sets every freely settable bit; the four decoded-only bits stay false.
        /// </summary>
        public NXPG2iLPlus( bool invertOutput, bool transparentMode, bool transparentModeDataRaw, bool rfu7, bool rfu8, bool maxBackscatterStrength, bool digitalOutput, bool privacyMode, bool rfu12, bool protectEPC, bool protectTID, bool psfAlarmBit )
        {
            InvertOutput = invertOutput;
            TransparentMode = transparentMode;
            TransparentModeDataRaw = transparentModeDataRaw;
            RFU7 = rfu7;
            RFU8 = rfu8;

            MaxBackscatterStrength = maxBackscatterStrength;
            DigitalOutput = digitalOutput;
            PrivacyMode = privacyMode;

            ProtectEPC = protectEPC;
            RFU12 = rfu12;
            ProtectTID = protectTID;
            PSFAlarmBit = psfAlarmBit;
        }

        /// <summary>
        /// Byte order follows msbFirst: {0x08, 0x10} gives 0x0810 when true and 0x1008 when false.
        /// Null throws ArgumentException, and any length other than 2 throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public NXPG2iLPlus( byte[] data, bool msbFirst )
        {
            if ( data == null )
                throw new System.ArgumentException( "The parameter 'data' must not be null" );
            if ( data.Length != 2 )
                throw new System.ArgumentOutOfRangeException( "The parameter 'data' must consist of exactly 2 bytes" );
            ushort nxpContent = 0;

            if ( msbFirst )
                nxpContent = (ushort)( ( data[0] << 8 ) | ( data[1] ) );
            else
                nxpContent = (ushort)( ( data[1] << 8 ) | ( data[0] ) );

            setDataFromUShort( nxpContent );
        }

        public NXPG2iLPlus( ushort nxpContent )
        {
            setDataFromUShort( nxpContent );
        }

        /// <summary>
        /// Adds each set bit's value; the bits never overlap, so the sum equals a bitwise OR.
        /// Example: InvertOutput and PrivacyMode set give 0x0800 + 0x0010 = 0x0810.
        /// </summary>
        public ushort ToUShort()
        {
            ushort nxpContent = 0;
            nxpContent += (ushort)( TamperIndicator ? 32768 : 0 );
            nxpContent += (ushort)( ExternalSupplyIndicator ? 16384 : 0 );
            nxpContent += (ushort)( RFU2 ? 8192 : 0 );
            nxpContent += (ushort)( RFU3 ? 4096 : 0 );
            nxpContent += (ushort)( InvertOutput ? 2048 : 0 );
            nxpContent += (ushort)( TransparentMode ? 1024 : 0 );
            nxpContent += (ushort)( TransparentModeDataRaw ? 512 : 0 );
            nxpContent += (ushort)( RFU7 ? 256 : 0 );
            nxpContent += (ushort)( RFU8 ? 128 : 0 );
            nxpContent += (ushort)( MaxBackscatterStrength ? 64 : 0 );
            nxpContent += (ushort)( DigitalOutput ? 32 : 0 );
            nxpContent += (ushort)( PrivacyMode ? 16 : 0 );
            nxpContent += (ushort)( RFU12 ? 8 : 0 );
            nxpContent += (ushort)( ProtectEPC ? 4 : 0 );
            nxpContent += (ushort)( ProtectTID ? 2 : 0 );
            nxpContent += (ushort)( PSFAlarmBit ? 1 : 0 );
            return nxpContent;
        }

        /// <summary>
        /// Example: 0x0810 gives {0x08, 0x10} with msbFirst and {0x10, 0x08} without.
        /// </summary>
        public byte[] ToBytes( bool msbFirst )
        {
            byte[] ret = new byte[2];
            ushort nxpContent = ToUShort();
            if ( msbFirst )
            {
                ret[0] = (byte)( nxpContent >> 8 );
                ret[1] = (byte)( nxpContent & 0xFF );
            }
            else
            {
                ret[1] = (byte)( nxpContent >> 8 );
                ret[0] = (byte)( nxpContent & 0xFF );
            }
            return ret;
        }

        public override string ToString()
        {
            return "TamperInd.: " + TamperIndicator + ", Ext.SupplyInd.: " + ExternalSupplyIndicator + ", RFU2: " + RFU2 + ", RFU3: " +
                    RFU3 + ", InvertOutp.: " + InvertOutput + ", Transp.Mode: " + TransparentMode + ", Transp.ModeDataRW: " + TransparentModeDataRaw +
                    ", RFU7: " + RFU7 + ", RFU8: " + RFU8 + ", MaxBackscatterStrength: " + MaxBackscatterStrength + ", DigitalOutp.: " +
                    DigitalOutput + ", Priv.Mode: " + PrivacyMode + ", RFU12: " + RFU12 + ", Prot.EPC: " + ProtectEPC + ", Prot.TID: " +
                    ProtectTID + ", PsfAlrmBit: " + PSFAlarmBit;
        }

        /// <summary>
        /// Each flag is true when its bit is set. The masks match the values added in ToUShort, so
        /// all 16 bits round-trip.
        /// </summary>
        private void setDataFromUShort( ushort nxpContent )
        {
            _logger.Debug( "nxpContent: " + nxpContent.ToString( "X04" ) );
            TamperIndicator = !( ( nxpContent & 0x8000 ) == 0 );
            ExternalSupplyIndicator = !( ( nxpContent & 0x4000 ) == 0 );
            RFU2 = !( ( nxpContent & 0x2000 ) == 0 );
            RFU3 = !( ( nxpContent & 0x1000 ) == 0 );
            InvertOutput = !( ( nxpContent & 0x0800 ) == 0 );
            TransparentMode = !( ( nxpContent & 0x0400 ) == 0 );
            TransparentModeDataRaw = !( ( nxpContent & 0x200 ) == 0 );
            RFU7 = !( ( nxpContent & 0x100 ) == 0 );
            RFU8 = !( ( nxpContent & 0x80 ) == 0 );
            MaxBackscatterStrength = !( ( nxpContent & 0x40 ) == 0 );
            DigitalOutput = !( ( nxpContent & 0x20 ) == 0 );
            PrivacyMode = !( ( nxpContent & 0x10 ) == 0 );
            RFU12 = !( ( nxpContent & 8 ) == 0 );
            ProtectEPC = !( ( nxpContent & 4 ) == 0 );
            ProtectTID = !( ( nxpContent & 2 ) == 0 );
            PSFAlarmBit = !( ( nxpContent & 1 ) == 0 );
        }
    }
}
