/*
 * Chooses whether NXPChangeEAS sets or resets the tag's EAS state.
 */
namespace Connect.Core.Devices.RfidDevice.ChipSpecific
{
    public enum NXPChangeEASCommand
    {
        ResetEAS,
        SetEAS
    }
}
