/*
 * Implements chip-specific configuration and memory commands on top of the EPC Gen2 tag memory
 * handler, turning each request into block reads and writes. The memory configuration word sits at
 * EPC word 0x1F and the status word at EPC word 0x20. Both are moved as two bytes whose order
 * comes from the abstract MsbFirst of the concrete reader. NXPStoreMemoryConfig keeps the last
 * accepted G2IMConfigWord in a field, and PasswordOffset is derived from it, so that property
 * needs a stored config. The user-memory methods take the config as an argument instead and write
 * its password before each access.
 */
using System;
using Connect.Core.Tag;
using Connect.Tools.Logging;
using Connect.Core.Devices.Configuration;
using System.Xml.Serialization;

namespace Connect.Core.Devices.RfidDevice.ChipSpecific
{
    public abstract class AbstractNXPG2iMPlusReader : AbstractEpcGen2Reader, INXPG2XCapable
    {
        private ILog _logger = LogManager.GetLogger( typeof( AbstractNXPG2iMPlusReader ) );
        /// <summary>
        /// Set only by NXPStoreMemoryConfig and null until then; PasswordOffset dereferences it.
        /// </summary>
        private G2IMConfigWord g2imConfig;
        

        [DeviceProperty( Visibility = DevicePropertyVisibility.Invisible )]
        [XmlIgnore]
        public byte PasswordOffset
        {
            get
            {
                return PasswordOffsetOf( g2imConfig );
            }
        }

        /// <summary>
        /// Example: AddEpcBlocks 0 gives (640 - 0) / 16 = 40, 2 gives (640 - 128) / 16 = 32, and 5,
        /// the largest count the config constructor accepts, gives 20, so the result fits in a
        /// byte.
        /// </summary>
        private static byte PasswordOffsetOf( G2IMConfigWord config )
        {
            return (byte)( ( 640 - config.AddEpcBlocks * 64 ) / 16 );
        }

        /// <summary>
        /// When true, the high byte of each word is sent and read first; every word access in this
        /// class follows it.
        /// </summary>
        [XmlIgnore]
        protected abstract bool MsbFirst
        {
            get;
        }

        protected AbstractNXPG2iMPlusReader()
        {
        }

        /// <summary>
        /// The config is stored once its password is checked, so that PasswordOffset uses the new
        /// block count and a refused config leaves the stored one as it was. The word is
        /// written at EPC word 0x1F, then the 4-byte password as 2 words at the new offset.
        /// </summary>
        public void NXPStoreMemoryConfig( IDataModelTag tag, byte addEpcBlocks, byte protectedMemoryBlocks, byte privateMemoryBlocks, byte[] password )
        {
            // The constructor range-checks the counts and the password length, so bad input throws
            // before anything touches the tag.
            var config = new G2IMConfigWord( addEpcBlocks, protectedMemoryBlocks, privateMemoryBlocks, password );
            if ( config.Password == null )
                throw new DeviceException( "The password of the NXP configuration must not be null" );
            g2imConfig = config;
            ushort memConfig = g2imConfig.ToUShort();

            // Example: word 0x0234 goes out as {0x02, 0x34} when MsbFirst is true and as {0x34,
            // 0x02} otherwise.
            if ( MsbFirst )
                TagMemoryHandlers[ETransponderType.EPC_GEN2].WriteBankBlocks( tag, EpcMemoryBank.EPC, 0x1F, 1, new[] { (byte)( ( memConfig >> 8 ) & 0xFF ), (byte)( memConfig & 0xFF ) } );
            else
                TagMemoryHandlers[ETransponderType.EPC_GEN2].WriteBankBlocks( tag, EpcMemoryBank.EPC, 0x1F, 1, new[] { (byte)( memConfig & 0xFF ), (byte)( ( memConfig >> 8 ) & 0xFF ) } );
            // Two blocks hold the four password bytes. The offset is derived from the newly stored
            // AddEpcBlocks, so with 2 added blocks the password is written at word 32.
            TagMemoryHandlers[ETransponderType.EPC_GEN2].WriteBankBlocks( tag, EpcMemoryBank.EPC, PasswordOffset, 2, g2imConfig.Password );
        }

        /// <summary>
        /// Returns null when the read returns null. The decoded config carries no password, and a
        /// word whose counts break the config limits throws from the G2IMConfigWord constructor.
        /// </summary>
        public G2IMConfigWord NXPGetMemoryConfig( IDataModelTag tag )
        {
            byte[] data = TagMemoryHandlers[ETransponderType.EPC_GEN2].ReadBankBlocks( tag, EpcMemoryBank.EPC, 0x1F, 1 );
            if ( data != null )
                if ( MsbFirst )
                    _logger.Debug( "Data NXP memory configuration: " + ( (ushort)( ( data[0] << 8 ) | data[1] ) ).ToString( "X04" ) );
                else
                    _logger.Debug( "Data NXP memory configuration: " + ( (ushort)( ( data[1] << 8 ) | data[0] ) ).ToString( "X04" ) );
            else
                _logger.Debug( "Data NXP memory configuration == null" );

            // + and | give the same word here because the two shifted bytes never overlap.
            if ( data != null )
                return MsbFirst ? new G2IMConfigWord( (ushort)( ( data[0] << 8 ) + data[1] ) ) : new G2IMConfigWord( (ushort)( ( data[1] << 8 ) + data[0] ) );
            return null;
        }

        /// <summary>
        /// The password is written in user memory before the read, at the offset of the config
        /// passed in.
        /// </summary>
        public byte[] NXPReadUserMemory( IDataModelTag tag, byte offset, byte length, G2IMConfigWord config )
        {
            // A config from NXPGetMemoryConfig has a null password until one is assigned, and it
            // is refused here.
            if ( config.Password == null )
                throw new DeviceException( "The password of the NXP configuration must not be null" );
            TagMemoryHandlers[ETransponderType.EPC_GEN2].WriteBankBlocks( tag, EpcMemoryBank.User, PasswordOffsetOf( config ), 2, config.Password );
            // offset and length are passed to ReadBankBlocks unchanged.
            return TagMemoryHandlers[ETransponderType.EPC_GEN2].ReadBankBlocks( tag, EpcMemoryBank.User, offset, length );
        }

        public void NXPWriteUserMemory( IDataModelTag tag, byte offset, byte[] data, G2IMConfigWord config )
        {
            if ( config.Password == null )
                throw new DeviceException( "The password of the NXP configuration must not be null" );
            // The password offset is computed from the config argument, not from the stored field
            // that PasswordOffset reads.
            TagMemoryHandlers[ETransponderType.EPC_GEN2].WriteBankBlocks( tag, EpcMemoryBank.User, PasswordOffsetOf( config ), 2, config.Password );
            // The block count is data.Length / 2, so 6 bytes write 3 blocks, and a trailing odd
            // byte is not included in the count.
            TagMemoryHandlers[ETransponderType.EPC_GEN2].WriteBankBlocks( tag, EpcMemoryBank.User, offset, data.Length / 2, data );
        }

        public virtual void NXPCalibrate( IDataModelTag tag )
        {
            throw new Exception( "The method or operation is not implemented." );
        }

        public virtual void NXPReadProtect( IDataModelTag tag, byte[] password )
        {
            throw new Exception( "The method or operation is not implemented." );
        }

        public virtual void NXPResetReadProtect( IDataModelTag tag, byte[] password )
        {
            throw new Exception( "The method or operation is not implemented." );
        }

        public virtual void NXPChangeEAS( IDataModelTag tag, byte[] password, NXPChangeEASCommand easCommand )
        {
            throw new Exception( "The method or operation is not implemented." );
        }

        public virtual void NXPEASAlarm( IDataModelTag tag )
        {
            throw new Exception( "The method or operation is not implemented." );
        }

        public virtual void NXPToggleReadRangeReduction( IDataModelTag tag )
        {
            // Only the fifth argument, privacyMode, is true, so the word written is 0x0010 and
            // every other settable bit is written as 0.
            NXPG2iLPlus nxpStat = new NXPG2iLPlus( false, false, false, false, true, false, false, false );
            NXPSetStatus( tag, nxpStat );
        }

        public virtual void NXPSetReadRangeReduction( IDataModelTag tag )
        {
            throw new Exception( "The method or operation is not implemented." );
        }

        public virtual void NXPResetReadRangeReduction( IDataModelTag tag )
        {
            throw new Exception( "The method or operation is not implemented." );
        }

        public virtual NXPG2iLPlus NXPGetStatus( IDataModelTag tag )
        {
            // Reads one word from EPC word 0x20; a null read returns null.
            byte[] data = TagMemoryHandlers[ETransponderType.EPC_GEN2].ReadBankBlocks( tag, EpcMemoryBank.EPC, 0x20, 1 );
            if ( data == null )
                return null;
            // The status word is decoded in the byte order of MsbFirst, as NXPSetStatus writes it.
            return new NXPG2iLPlus( data, MsbFirst );
        }

        /// <summary>
        /// Writes the whole word from ToUShort, so any flag left false is written as 0. Example:
        /// 0x0810 goes out as {0x08, 0x10} with MsbFirst, else as {0x10, 0x08}.
        /// </summary>
        public virtual void NXPSetStatus( IDataModelTag tag, NXPG2iLPlus nxpStat )
        {
            ushort stat = nxpStat.ToUShort();
            if ( MsbFirst )
                TagMemoryHandlers[ETransponderType.EPC_GEN2].WriteBankBlocks( tag, EpcMemoryBank.EPC, 0x20, 1, new[] { (byte)( stat >> 8 ), (byte)( stat & 0xFF ) } );
            else
                TagMemoryHandlers[ETransponderType.EPC_GEN2].WriteBankBlocks( tag, EpcMemoryBank.EPC, 0x20, 1, new[] { (byte)( stat & 0xFF ), (byte)( stat >> 8 ) } );
        }
    }
}
