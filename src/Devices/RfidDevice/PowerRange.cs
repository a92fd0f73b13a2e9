/*
 * Holds an antenna's RF power limits and extra levels; the parameterless constructor and settable
 * properties let XML serialization build it, each extra level written as a Level element.
 */
using System.Linq;
using System.Xml.Serialization;

namespace Connect.Core.Devices.RfidDevice
{
    /// <summary>The RF power levels an antenna accepts: MinPower to MaxPower, plus AdditionalLevels.</summary>
    public class PowerRange
    {
        public PowerRange()
        {
        }

        public PowerRange(short minPower, short maxPower, short[] additionalLevels)
        {
            MinPower = minPower;
            MaxPower = maxPower;
            AdditionalLevels = additionalLevels;
        }

        public short MinPower { get; set; }

        public short MaxPower { get; set; }

        [XmlArrayItem("Level")]
        public short[] AdditionalLevels { get; set; }

        public override string ToString()
        {
            // MinPower 0, MaxPower 300 and levels 310 and 320 print as "[0..300; 310 320]"; null
            // levels print as "[0..300]".
            return "[" + MinPower + ".." + MaxPower + (AdditionalLevels == null ? "" : "; " + string.Join(" ", AdditionalLevels.Select(l => l.ToString()))) + "]";
        }
    }
}
