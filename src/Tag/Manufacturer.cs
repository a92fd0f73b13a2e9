/*
 * Chip makers used by Gen2ChipInfo, numbered 0 to 3 in order.
 */
namespace Connect.Core.Tag
{
    public enum Manufacturer
    {
        AlienTechnology,
        Impinj,
        PhilipsNXP,
        STMicroelectronics
    }
}
