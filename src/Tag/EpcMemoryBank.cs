/*
 * Gen2 memory banks; the values are the bank numbers 0 to 3.
 */
namespace Connect.Core.Tag
{
    public enum EpcMemoryBank
    {
        Reserved = 0,
        EPC = 1,
        TID = 2,
        User = 3
    }
}
