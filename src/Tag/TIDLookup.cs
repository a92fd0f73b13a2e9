/*
 * Holds one shared, in-memory table of Gen2 chip descriptions, built once on first access to
 * Instance. The private constructor fills ChipCollection with 40 hard-coded entries, each pairing
 * a chip name and numeric identifier with further numeric fields, a flag and a Manufacturer value.
 * Callers read the table through Instance.ChipCollection; because the list has a public setter and
 * is mutable, any caller can add to, remove from or replace it, and the change is seen by every
 * other user of the singleton.
 */
using System.Collections.Generic;

namespace Connect.Core.Tag
{
    public class TIDLookup
    {
        /// <summary>
        /// Stays null until Instance is first read, so the table costs nothing unless used.
        /// </summary>
        private static TIDLookup instance;

        private TIDLookup()
        {
            ChipCollection = new List<Gen2ChipInfo>();

            ChipCollection.Add(new Gen2ChipInfo("Alien Higgs-3", 13330, 96, 64, 512, true,
                                                Manufacturer.AlienTechnology));
            ChipCollection.Add(new Gen2ChipInfo("Monza", 4176, 96, 32, 0, true, Manufacturer.Impinj));
            // Each counter is incremented before it is used, so the loop adds identifiers 4193 to
            // 4202 and 4225 to 4234, twenty "Monza/ID" entries in all, not 4192 or 4224
            // themselves.
            int monzaId = 4192;
            int monzaId2 = 4224;
            for (int i = 0; i < 10; i++)
            {
                monzaId++;
                monzaId2++;
                ChipCollection.Add(new Gen2ChipInfo("Monza/ID", monzaId, 96, 32, 0, true, Manufacturer.Impinj));
                ChipCollection.Add(new Gen2ChipInfo("Monza/ID", monzaId2, 96, 32, 0, true, Manufacturer.Impinj));
            }
            ChipCollection.Add(new Gen2ChipInfo("Monza 3", 4243, 96, 32, 0, true, Manufacturer.Impinj));
            ChipCollection.Add(new Gen2ChipInfo("Monza 4QT", 8392965, 128, 96, 512, true, Manufacturer.Impinj));
            ChipCollection.Add(new Gen2ChipInfo("Monza 4U", 8392964, 128, 96, 512, true, Manufacturer.Impinj));
            ChipCollection.Add(new Gen2ChipInfo("Monza 4E", 8392972, 496, 96, 128, true, Manufacturer.Impinj));
            ChipCollection.Add(new Gen2ChipInfo("Monza 4D", 8392960, 128, 96, 32, true, Manufacturer.Impinj));
            ChipCollection.Add(new Gen2ChipInfo("Monza 5", 8393008, 128, 96, 0, true, Manufacturer.Impinj));
            ChipCollection.Add(new Gen2ChipInfo("Ucode Gen2", 24577, 96, 64, 224, true, Manufacturer.PhilipsNXP));
            ChipCollection.Add(new Gen2ChipInfo("Ucode G2XM", 24579, 240, 96, 512, true, Manufacturer.PhilipsNXP));
            ChipCollection.Add(new Gen2ChipInfo("Ucode G2XL", 24580, 240, 96, 0, true, Manufacturer.PhilipsNXP));
            // Several names repeat with different identifiers (three "Ucode G2iL", three "Ucode
            // G2iM+"), so the name alone does not single out one entry.
            ChipCollection.Add(new Gen2ChipInfo("Ucode G2iL", 26629, 128, 64, 0, true, Manufacturer.PhilipsNXP));
            ChipCollection.Add(new Gen2ChipInfo("Ucode G2iL", 26630, 128, 64, 0, true, Manufacturer.PhilipsNXP));
            ChipCollection.Add(new Gen2ChipInfo("Ucode G2iL", 26631, 128, 64, 0, true, Manufacturer.PhilipsNXP));
            ChipCollection.Add(new Gen2ChipInfo("Ucode G2iM+", 26632, 128, 208, 640, true, Manufacturer.PhilipsNXP));
            ChipCollection.Add(new Gen2ChipInfo("Ucode G2iM+", 14813288, 128, 208, 640, true, Manufacturer.PhilipsNXP));
            ChipCollection.Add(new Gen2ChipInfo("Ucode I2C", 27020, 160, 96, 3328, true, Manufacturer.PhilipsNXP));
            ChipCollection.Add(new Gen2ChipInfo("Ucode G2iM", 26634, 128, 208, 640, true, Manufacturer.PhilipsNXP));
            ChipCollection.Add(new Gen2ChipInfo("Ucode G2iM+", 26635, 128, 208, 640, true, Manufacturer.PhilipsNXP));
            ChipCollection.Add(new Gen2ChipInfo("XRAG2", 29248, 96, 32, 0, true, Manufacturer.STMicroelectronics));
        }

        public static TIDLookup Instance
        {
            // Builds the table on the first read and returns that same object on every later read.
            get { return instance ?? (instance = new TIDLookup()); }
        }

        /// <summary>
        /// Public setter lets callers swap in their own list, which then replaces the built-in
        /// entries for all users.
        /// </summary>
        public List<Gen2ChipInfo> ChipCollection { get; set; }
    }
}
