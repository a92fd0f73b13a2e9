namespace Connect.Core.Tag
{
    /// <summary>
    /// What a Gen2 lock does to one memory bank (Reserved stands for the passwords): lock or unlock
    /// it.
    /// </summary>
    public class EpcLockSpec
    {
        public EpcMemoryBank MemoryBank { get; set; }

        public bool Lock { get; set; }
    }
}
