namespace Connect.Core.Tag
{
    /// <summary>Selects the tags whose memory bank holds Mask at BitPointer, over BitLength bits.</summary>
    public class EpcSelectionMask
    {
        public EpcMemoryBank MemoryBank { get; set; }

        public int BitPointer { get; set; }

        public int BitLength { get; set; }

        public byte[] Mask { get; set; }
    }
}
