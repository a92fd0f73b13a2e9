/*
 * Holds a single flag, EnableInterrupt, mapped to bit 0x0010 of a 16-bit word. It converts from a
 * word or from two bytes in either order, and back to a word or two bytes.
 */
using Connect.Tools.Logging;

namespace Connect.Core.Devices.RfidDevice.ChipSpecific
{
    public class UCodeI2C
    {
        private ILog _logger = LogManager.GetLogger( typeof( UCodeI2C ) );

        /// <summary>
        /// Only bit 0x0010 is kept: decoding drops every other bit, so 0xFFFF decodes and
        /// re-encodes as 0x0010.
        /// </summary>
        private bool enableInterrupt;
        public bool EnableInterrupt { get { return enableInterrupt; } set { enableInterrupt = value; } }

        public UCodeI2C( bool enableInterrupt )
        {
            this.enableInterrupt = enableInterrupt;
        }

        /// <summary>
        /// Byte order follows msbFirst: {0x00, 0x10} is 0x0010 when true, so the flag is set, and
        /// 0x1000 when false, so it is clear. Null or a length other than 2 throws.
        /// </summary>
        public UCodeI2C( byte[] data, bool msbFirst )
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

        public UCodeI2C( ushort nxpContent )
        {
            setDataFromUShort( nxpContent );
        }

        /// <summary>
        /// Returns 0x0010 when enabled and 0 otherwise.
        /// </summary>
        public ushort ToUShort()
        {
            ushort nxpContent = 0;
            nxpContent += (ushort)( enableInterrupt ? 16 : 0 );
            return nxpContent;
        }

        /// <summary>
        /// Example: enabled gives {0x00, 0x10} with msbFirst and {0x10, 0x00} without.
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
            return "EnableInterrupt: " + enableInterrupt;
        }

        private void setDataFromUShort( ushort nxpContent )
        {
            _logger.Debug( "nxpContent: " + nxpContent.ToString( "X04" ) );
            enableInterrupt = !( ( nxpContent & 16 ) == 0 );
        }
    }
}
