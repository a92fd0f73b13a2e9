/*
 * Maps a 16-bit status word to one bool per bit, backed by private fields, and converts it back
 * through ToUShort and ToBytes. The layout matches NXPG2iLPlus except for three bits: 0x0100 is
 * CondPrivacyModeOn, 0x0080 is CondPrivacyModeOpen and 0x0008 is ProtectUserMemory.
 * TamperIndicator, ExternalSupplyIndicator, RFU2 and RFU3 can be set only by decoding, so an
 * instance built from flags encodes them as 0. Decoding a word and encoding it again returns the
 * original value.
 */
using Connect.Tools;
using Connect.Tools.Logging;

namespace Connect.Core.Devices.RfidDevice.ChipSpecific
{
    public class NXPG2iMPlus
    {
        private ILog _logger = LogManager.GetLogger( typeof( NXPG2iMPlus ) );

        /// <summary>
        /// Bits 0x8000 and 0x4000, set only by setDataFromUShort.
        /// </summary>
        public bool TamperIndicator { get; private set; }
        public bool ExternalSupplyIndicator { get; private set; }
        /// <summary>
        /// Bits 0x0800 and 0x0400.
        /// </summary>
        private bool invertOutput;
        public bool InvertOutput { get { return invertOutput; } set { invertOutput = value; } }
        private bool transparentMode;
        public bool TransparentMode { get { return transparentMode; } set { transparentMode = value; } }

        /// <summary>
        /// Bits 0x0100 and 0x0080 of the word.
        /// </summary>
        private bool condPrivacyModeOn;
        public bool CondPrivacyModeOn { get { return condPrivacyModeOn; } set { condPrivacyModeOn = value; } }
        private bool condPrivacyModeOpen;
        public bool CondPrivacyModeOpen { get { return condPrivacyModeOpen; } set { condPrivacyModeOpen = value; } }

        /// <summary>
        /// Bit 0x0200.
        /// </summary>
        private bool transparentModeDataRaw;
        public bool TransparentModeDataRaw { get { return transparentModeDataRaw; } set { transparentModeDataRaw = value; } }

        /// <summary>
        /// Bits 0x0040, 0x0020 and 0x0010.
        /// </summary>
        private bool maxBackscatterStrength;
        public bool MaxBackscatterStrength { get { return maxBackscatterStrength; } set { maxBackscatterStrength = value; } }
        private bool digitalOutput;
        public bool DigitalOutput { get { return digitalOutput; } set { digitalOutput = value; } }
        private bool privacyMode;
        public bool PrivacyMode { get { return privacyMode; } set { privacyMode = value; } }

        /// <summary>
        /// Bits 0x0008, 0x0004, 0x0002 and 0x0001, in field order.
        /// </summary>
        private bool protectUserMemory;
        public bool ProtectUserMemory { get { return protectUserMemory; } set { protectUserMemory = value; } }
        private bool protectEPC;
        public bool ProtectEPC { get { return protectEPC; } set { protectEPC = value; } }
        private bool protectTID;
        public bool ProtectTID { get { return protectTID; } set { protectTID = value; } }
        private bool psfAlarmBit;
        public bool PSFAlarmBit { get { return psfAlarmBit; } set { psfAlarmBit = value; } }

        /// <summary>
        /// Bits 0x2000 and 0x1000, read-only and set only by decoding.
        /// </summary>
        private bool rfu2;
        public bool RFU2 { get { return rfu2; } }
        private bool rfu3;
        public bool RFU3 { get { return rfu3; } }

        /// <summary>
        /// DigitalOutput has no parameter and stays false, as do the four decoded-only bits.
        /// Example: with only privacyMode and protectEPC true, ToUShort gives 0x0014.
        /// </summary>
        public NXPG2iMPlus( bool invertOutput, bool transparentMode, bool condPrivacyModeOn, bool condPrivacyModeOpen, bool transparentModeDataRaw, bool maxBackscatterStrength, bool privacyMode, bool protectUserMemory, bool protectEPC, bool protectTID, bool psfAlarmBit )
        {
            this.invertOutput = invertOutput;
            this.transparentMode = transparentMode;
            this.condPrivacyModeOn = condPrivacyModeOn;
            this.condPrivacyModeOpen = condPrivacyModeOpen;
            this.transparentModeDataRaw = transparentModeDataRaw;
            this.maxBackscatterStrength = maxBackscatterStrength;
            this.privacyMode = privacyMode;
            this.protectUserMemory = protectUserMemory;
            this.protectEPC = protectEPC;
            this.protectTID = protectTID;
            this.psfAlarmBit = psfAlarmBit;
        }

        /// <summary>
        /// Byte order follows msbFirst: {0x01, 0x80} gives 0x0180, setting both conditional privacy
        /// bits, when true, and 0x8001 when false. Null throws ArgumentException, and any length
        /// other than 2 throws ArgumentOutOfRangeException.
        /// </summary>
        public NXPG2iMPlus( byte[] data, bool msbFirst )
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

        /// <summary>
        /// Every bit of the word is kept, including the decoded-only ones.
        /// </summary>
        public NXPG2iMPlus( ushort nxpContent )
        {
            setDataFromUShort( nxpContent );
        }

        /// <summary>
        /// Adds each set bit's value; the bits never overlap, so the sum equals a bitwise OR.
        /// Example: condPrivacyModeOn and protectUserMemory set give 0x0100 + 0x0008 = 0x0108.
        /// </summary>
        public ushort ToUShort()
        {
            ushort nxpContent = 0;
            nxpContent += (ushort)( TamperIndicator ? 32768 : 0 );
            nxpContent += (ushort)( ExternalSupplyIndicator ? 16384 : 0 );
            nxpContent += (ushort)( rfu2 ? 8192 : 0 );
            nxpContent += (ushort)( rfu3 ? 4096 : 0 );
            nxpContent += (ushort)( invertOutput ? 2048 : 0 );
            nxpContent += (ushort)( transparentMode ? 1024 : 0 );
            nxpContent += (ushort)( transparentModeDataRaw ? 512 : 0 );
            nxpContent += (ushort)( condPrivacyModeOn ? 256 : 0 );
            nxpContent += (ushort)( condPrivacyModeOpen ? 128 : 0 );
            nxpContent += (ushort)( maxBackscatterStrength ? 64 : 0 );
            nxpContent += (ushort)( digitalOutput ? 32 : 0 );
            nxpContent += (ushort)( privacyMode ? 16 : 0 );
            nxpContent += (ushort)( protectUserMemory ? 8 : 0 );
            nxpContent += (ushort)( protectEPC ? 4 : 0 );
            nxpContent += (ushort)( protectTID ? 2 : 0 );
            nxpContent += (ushort)( psfAlarmBit ? 1 : 0 );
            return nxpContent;
        }

        /// <summary>
        /// Example: 0x0108 gives {0x01, 0x08} with msbFirst and {0x08, 0x01} without.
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

        /// <summary>
        /// Lists all 16 bits in order from 0x8000 down to 0x0001.
        /// </summary>
        public override string ToString()
        {
            return "TamperInd.: " + TamperIndicator + ", Ext.SupplyInd.: " + ExternalSupplyIndicator + ", RFU2: " + rfu2 + ", RFU3: " + rfu3 + ", InvertOutp.: " + invertOutput + ", Transp.Mode: " + transparentMode + ", Transp.ModeDataRW: " + transparentModeDataRaw + ", CondPrivModeOn: " + condPrivacyModeOn + ", CondPrivModeOpen: " + condPrivacyModeOpen + ", MaxBackscatterStrength: " + maxBackscatterStrength + ", DigitalOutp.: " + digitalOutput + ", Priv.Mode: " + privacyMode + ", Prot.UM: " + protectUserMemory + ", Prot.EPC: " + protectEPC + ", Prot.TID: " + protectTID + ", PsfAlrmBit: " + psfAlarmBit;
        }

        /// <summary>
        /// Each field is true when its bit is set. The masks match the values added in ToUShort, so
        /// all 16 bits round-trip.
        /// </summary>
        private void setDataFromUShort( ushort nxpContent )
        {
            _logger.Debug( "nxpContent: " + nxpContent.ToString( "X04" ) );
            TamperIndicator = !( ( nxpContent & 0x8000 ) == 0 );
            ExternalSupplyIndicator = !( ( nxpContent & 0x4000 ) == 0 );
            rfu2 = !( ( nxpContent & 0x2000 ) == 0 );
            rfu3 = !( ( nxpContent & 0x1000 ) == 0 );
            invertOutput = !( ( nxpContent & 0x0800 ) == 0 );
            transparentMode = !( ( nxpContent & 0x0400 ) == 0 );
            transparentModeDataRaw = !( ( nxpContent & 0x200 ) == 0 );
            condPrivacyModeOn = !( ( nxpContent & 0x100 ) == 0 );
            condPrivacyModeOpen = !( ( nxpContent & 0x80 ) == 0 );
            maxBackscatterStrength = !( ( nxpContent & 0x40 ) == 0 );
            digitalOutput = !( ( nxpContent & 0x20 ) == 0 );
            privacyMode = !( ( nxpContent & 0x10 ) == 0 );
            protectUserMemory = !( ( nxpContent & 8 ) == 0 );
            protectEPC = !( ( nxpContent & 4 ) == 0 );
            protectTID = !( ( nxpContent & 2 ) == 0 );
            psfAlarmBit = !( ( nxpContent & 1 ) == 0 );
        }
    }
}
