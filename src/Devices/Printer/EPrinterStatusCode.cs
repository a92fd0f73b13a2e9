/*
 * Printer status as a set of flags: each member but OK is its own bit, so conditions combine and
 * are tested bitwise. OutOfPaper | CoverOpen, for example, is 2 | 8 = 10.
 */
namespace Connect.Core.Devices.Printer
{
    [System.Flags]
    public enum EPrinterStatusCode
    {
        /// <summary>
        /// OK is no bit set, so a status equals OK only when no condition is present.
        /// </summary>
        OK = 0,
        NoConnection = 1 << 0,
        OutOfPaper = 1 << 1,
        OutOfRibbon = 1 << 2,
        CoverOpen = 1 << 3,
        HeadLifted = 1 << 4,
        PaperJam = 1 << 5,
        PrintingPaused = 1 << 6,
        HardwareFailure = 1 << 7,
        NoTagFound = 1 << 8,
        TagReadError = 1 << 9,
        TagWriteError = 1 << 10,
        RFError = 1 << 11,
        WrongTagType = 1 << 12,
        TemperatureTooLow = 1 << 13,
        TemperatureTooHigh = 1 << 14,
        OtherError = 1 << 15,
        RibbonJam = 1 << 16,
        PrintingDeviceOpen = 1 << 17,
        TonerEmpty = 1 << 18,
        LabelTrayFilled = 1 << 19,
        BufferReached = 1 << 20,
        CutDeviceError = 1 << 21,
        PaperPositionError = 1 << 22,
        Warning = 1 << 23,
        CommandError = 1 << 24
    }
}
