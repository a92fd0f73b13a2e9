/*
 * Declares a reader's operations for this chip family: memory configuration, user memory reads and
 * writes, calibration, read protection, EAS and read range reduction, and status reads and writes.
 * Each operation takes the data model tag it acts on.
 */
using Connect.Core.Tag;

namespace Connect.Core.Devices.RfidDevice.ChipSpecific
{
    /// <summary>The NXP G2X custom commands of a reader.</summary>
    public interface INXPG2XCapable
    {
        byte PasswordOffset { get; }

        void NXPStoreMemoryConfig(IDataModelTag tag, byte addEpcBlocks, byte protectedMemoryBlocks, byte privateMemoryBlocks, byte[] password);

        G2IMConfigWord NXPGetMemoryConfig(IDataModelTag tag);

        /// <summary>
        /// Read and write take a G2IMConfigWord, the type NXPGetMemoryConfig returns for a tag.
        /// </summary>
        byte[] NXPReadUserMemory(IDataModelTag tag, byte offset, byte length, G2IMConfigWord config);

        void NXPWriteUserMemory(IDataModelTag tag, byte offset, byte[] data, G2IMConfigWord config);

        void NXPCalibrate(IDataModelTag tag);

        void NXPReadProtect(IDataModelTag tag, byte[] password);

        void NXPResetReadProtect(IDataModelTag tag, byte[] password);

        void NXPChangeEAS(IDataModelTag tag, byte[] password, NXPChangeEASCommand easCommand);

        void NXPEASAlarm(IDataModelTag tag);

        void NXPToggleReadRangeReduction(IDataModelTag tag);

        void NXPSetReadRangeReduction(IDataModelTag tag);

        void NXPResetReadRangeReduction(IDataModelTag tag);

        NXPG2iLPlus NXPGetStatus(IDataModelTag tag);

        void NXPSetStatus(IDataModelTag tag, NXPG2iLPlus nxpStat);
    }
}
