/*
 * Immutable description of one Gen2 chip: its name, TID model id, the bit sizes of its EPC, TID
 * and User banks, whether it has passwords, and its maker. All values come from the constructor
 * and have private setters only.
 */
namespace Connect.Core.Tag
{
    /// <summary>One known Gen2 chip: its TID model id and memory sizes in bits.</summary>
    public class Gen2ChipInfo
    {
        /// <summary>
        /// Values are stored exactly as passed, without range checks.
        /// </summary>
        public Gen2ChipInfo(string name, int chipId, int epcBits, int tidBits, int userBits, bool hasPasswords, Manufacturer manufacturer)
        {
            Name = name;
            ChipId = chipId;
            EpcBits = epcBits;
            TidBits = tidBits;
            UserBits = userBits;
            HasPasswords = hasPasswords;
            Manufacturer = manufacturer;
        }

        public string Name { get; private set; }

        public int ChipId { get; private set; }

        public int EpcBits { get; private set; }

        public int TidBits { get; private set; }

        public int UserBits { get; private set; }

        public bool HasPasswords { get; private set; }

        public Manufacturer Manufacturer { get; private set; }
    }
}
