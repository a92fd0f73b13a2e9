/*
 * Gen2 memory partition choices: None (0) or PC_EPC (1).
 */
namespace Connect.Core.Tag
{
    public enum EPCC1G2MemoryPartition
    {
        None,
        PC_EPC
    }
}
