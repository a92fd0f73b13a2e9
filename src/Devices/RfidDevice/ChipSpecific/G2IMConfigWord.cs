/*
 * Packs the three block counts of a memory configuration into a 16-bit word and back: AddEpcBlocks
 * in bits 8-11, ProtectedMemoryBlocks in bits 4-7 and PrivateMemoryBlocks in bits 0-3. Password
 * travels alongside but is never encoded. The value constructor enforces the ranges and copies the
 * password array. Decoding from a word or from two bytes goes through setConfigFromUshort, which
 * reuses that constructor to check the decoded counts, so an out-of-range word throws.
 */
using Connect.Tools;
using Connect.Tools.Logging;

namespace Connect.Core.Devices.RfidDevice.ChipSpecific
{
    public class G2IMConfigWord
    {
        private ILog _logger = LogManager.GetLogger( typeof( G2IMConfigWord ) );

        /// <summary>
        /// Always 0 and not part of the word built by ToUShort.
        /// </summary>
        private const byte header = 0;
        public byte Header { get { return header; } }
        
        public byte AddEpcBlocks { get; protected set; }

        public byte ProtectedMemoryBlocks { get; protected set; }

        private byte privateMemoryBlocks;
        public byte PrivateMemoryBlocks { get { return privateMemoryBlocks; } }

        /// <summary>
        /// Settable from outside, so a decoded config, which starts with a null password, can be
        /// given one before the reader's user-memory methods use it.
        /// </summary>
        public byte[] Password { get; set; }

        /// <summary>
        /// AddEpcBlocks may be at most 5, each other count at most 10, and the three together at
        /// most 10. Example: 2, 3, 5 sums to 10 and passes, while 3, 4, 4 sums to 11 and throws
        /// ArgumentException.
        /// </summary>
        public G2IMConfigWord( byte addEpcBlocks, byte protectedMemoryBlocks, byte privateMemoryBlocks, byte[] password )
        {
            Password = null;
            if ( addEpcBlocks > 5 )
            {
                throw new System.ArgumentOutOfRangeException( "addEpcBlocks", "must not be larger than 5" );
            }
            if ( protectedMemoryBlocks > 10 )
            {
                throw new System.ArgumentOutOfRangeException( "protectedMemoryBlocks", "must not be larger than 10" );
            }
            if ( privateMemoryBlocks > 10 )
            {
                throw new System.ArgumentOutOfRangeException( "privateMemoryBlocks", "must not be larger than 10" );
            }
            if ( ( addEpcBlocks + protectedMemoryBlocks + privateMemoryBlocks ) > 10 )
            {
                throw new System.ArgumentException( "The sum of addEpcBlocks, protectedMemoryBlocks and privateMemoryBlocks must not exceed 10 but is actually " + ( addEpcBlocks + protectedMemoryBlocks + privateMemoryBlocks ) );
            }

            AddEpcBlocks = addEpcBlocks;
            ProtectedMemoryBlocks = protectedMemoryBlocks;
            this.privateMemoryBlocks = privateMemoryBlocks;

            // A password must be null or exactly 4 bytes; it is cloned, so later changes to the
            // caller's array leave this config unchanged.
            if ( password != null && password.Length != 4 )
                throw new System.ArgumentException( "The password must consist of exactly 4 bytes" );
            if ( password != null )
                Password = (byte[])password.Clone();
            else
                Password = null;
        }

        /// <summary>
        /// Copies the counts and clones the password without repeating the range checks; Clone
        /// relies on it for the deep copy.
        /// </summary>
        public G2IMConfigWord( G2IMConfigWord wrd )
        {
            Password = null;
            AddEpcBlocks = wrd.AddEpcBlocks;
            ProtectedMemoryBlocks = wrd.ProtectedMemoryBlocks;
            privateMemoryBlocks = wrd.PrivateMemoryBlocks;
            if ( wrd.Password != null )
                Password = (byte[])wrd.Password.Clone();
            else
                Password = null;
        }

        /// <summary>
        /// Returns a deep copy of the NXP G2iM+ configuration.
        /// </summary>
        /// <returns>Returns a deep copy of the NXP G2iM+ configuration.</returns>
        public G2IMConfigWord Clone()
        {
            return new G2IMConfigWord( this );
        }

        /// <summary>
        /// Byte order follows msbFirst: {0x02, 0x34} gives 0x0234 when true and 0x3402 when false.
        /// Null throws ArgumentException, and any length other than 2 throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public G2IMConfigWord( byte[] data, bool msbFirst )
        {
            Password = null;
            if ( data == null )
                throw new System.ArgumentException( "The parameter 'data' must not be null" );
            if ( data.Length != 2 )
                throw new System.ArgumentOutOfRangeException( "The parameter 'data' must consist of exactly 2 bytes" );

            ushort memoryConfigWord = 0;

            if ( msbFirst )
                memoryConfigWord = (ushort)( ( data[0] << 8 ) | ( data[1] ) );
            else
                memoryConfigWord = (ushort)( ( data[1] << 8 ) | ( data[0] ) );

            setConfigFromUshort( memoryConfigWord );
        }

        /// <summary>
        /// The resulting config has a null password.
        /// </summary>
        public G2IMConfigWord( ushort data )
        {
            Password = null;
            setConfigFromUshort( data );
        }

        /// <summary>
        /// Masks out the three nibbles, ignoring bits 12-15, then constructs a new instance from
        /// them, which throws if a count or the sum exceeds its limit. Example: for 0x0600
        /// AddEpcBlocks becomes 6 and the word is rejected.
        /// </summary>
        private G2IMConfigWord setConfigFromUshort( ushort memoryConfigWord )
        {
            _logger.Debug( "memoryConfig: " + memoryConfigWord.ToString( "X04" ) );

            AddEpcBlocks = (byte)( ( memoryConfigWord & 0xF00 ) >> 8 );
            ProtectedMemoryBlocks = (byte)( ( memoryConfigWord & 0x0F0 ) >> 4 );
            privateMemoryBlocks = (byte)( memoryConfigWord & 0x00F );

            G2IMConfigWord gen2MemoryConfig = new G2IMConfigWord( AddEpcBlocks, ProtectedMemoryBlocks, privateMemoryBlocks, null );

            return gen2MemoryConfig;
        }

        /// <summary>
        /// The inverse of setConfigFromUshort: counts 2, 3, 4 encode to 0x0234, and the password is
        /// left out.
        /// </summary>
        public ushort ToUShort()
        {
            ushort memoryConfigWord = 0;

            memoryConfigWord += (ushort)( AddEpcBlocks << 8 );
            memoryConfigWord += (ushort)( ProtectedMemoryBlocks << 4 );
            memoryConfigWord += privateMemoryBlocks;
            return memoryConfigWord;
        }

        public override string ToString()
        {
            string str = "";
            str += "AddEpcBlocks: " + AddEpcBlocks + ", protectedBlocks: " + ProtectedMemoryBlocks + ", privateBlocks: " + privateMemoryBlocks;
            str += ", password: " + ( Password == null ? "null" : BinTools.GetHexString( Password ) );
            return str;
        }
    }
}
