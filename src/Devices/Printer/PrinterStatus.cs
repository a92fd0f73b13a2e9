/*
 * Wraps a printer status code, an optional text message and an optional raw device code into a
 * read-only value. The code is treated as a set of bit flags. OK and Error are plain equality
 * tests against the OK member. ToString tests each named flag with a bitwise AND, lists every one
 * that is set, then appends the message if it is non-empty. Callers choose how much detail to
 * supply by picking one of three constructors.
 */
using System.Text;

namespace Connect.Core.Devices.Printer
{
    public class PrinterStatus
    {
        private EPrinterStatusCode statusCode;
        private string statusMessage;
        /// <summary>
        /// Holds -1 unless the three-argument constructor supplied a value, so -1 marks that no raw
        /// device code was given.
        /// </summary>
        private int rawPrinterCode;

        public PrinterStatus(EPrinterStatusCode aStatusCode)
        {
            statusCode = aStatusCode;
            // Defaults to empty so that ToString skips the message suffix.
            statusMessage = "";
            rawPrinterCode = -1;
        }

        public PrinterStatus(EPrinterStatusCode aStatusCode, string aStatusMessage)
        {
            statusCode = aStatusCode;
            statusMessage = aStatusMessage;
            rawPrinterCode = -1;
        }

        public PrinterStatus(EPrinterStatusCode aStatusCode, string aStatusMessage, int rawPrinterCode)
        {
            statusCode = aStatusCode;
            statusMessage = aStatusMessage;
            this.rawPrinterCode = rawPrinterCode;
        }

        public EPrinterStatusCode Code
        {
            get { return statusCode; }
        }

        public string Message
        {
            get { return statusMessage; }
        }

        public bool OK
        {
            get
            {
                return (statusCode == EPrinterStatusCode.OK);
            }
        }

        /// <summary>
        /// Exact opposite of OK: any code other than OK counts as an error, including one that
        /// combines several flags.
        /// </summary>
        public bool Error
        {
            get
            {
                return (statusCode != EPrinterStatusCode.OK);
            }
        }

        public int RawPrinterCode
        {
            get { return rawPrinterCode; }
        }

        /// <summary>
        /// Builds a readable list of the flag names set in the code. For example, a code combining
        /// the OutOfPaper and CoverOpen bits with message "x" gives "Statuscodes: OutOfPaper
        /// CoverOpen , statusmessage is: x", because every name keeps its trailing space.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();

            sb.Append("Statuscodes: ");
            // OK is matched by equality, not by a bit test, so it is listed only when the code is
            // exactly OK.
            if (statusCode == EPrinterStatusCode.OK)
            {
                sb.Append("OK ");
            }
            // Each of the following checks is independent, so a combined code lists every matching
            // name in this fixed order. A code that matches no bit and is not equal to OK yields
            // just the prefix.
            if ((statusCode & EPrinterStatusCode.NoConnection) != 0)
            {
                sb.Append("NoConnection ");
            }
            if ((statusCode & EPrinterStatusCode.OutOfPaper) != 0)
            {
                sb.Append("OutOfPaper ");
            }
            if ((statusCode & EPrinterStatusCode.OutOfRibbon) != 0)
            {
                sb.Append("OutOfRibbon ");
            }
            if ((statusCode & EPrinterStatusCode.CoverOpen) != 0)
            {
                sb.Append("CoverOpen ");
            }
            if ((statusCode & EPrinterStatusCode.HeadLifted) != 0)
            {
                sb.Append("HeadLifted ");
            }
            if ((statusCode & EPrinterStatusCode.PaperJam) != 0)
            {
                sb.Append("PaperJam ");
            }
            if ((statusCode & EPrinterStatusCode.PrintingPaused) != 0)
            {
                sb.Append("PrintingPaused ");
            }
            if ((statusCode & EPrinterStatusCode.HardwareFailure) != 0)
            {
                sb.Append("HardwareFailure ");
            }
            if ((statusCode & EPrinterStatusCode.NoTagFound) != 0)
            {
                sb.Append("NoTagFound ");
            }
            if ((statusCode & EPrinterStatusCode.TagReadError) != 0)
            {
                sb.Append("TagReadError ");
            }
            if ((statusCode & EPrinterStatusCode.TagWriteError) != 0)
            {
                sb.Append("TagWriteError ");
            }
            if ((statusCode & EPrinterStatusCode.RFError) != 0)
            {
                sb.Append("RFError ");
            }
            if ((statusCode & EPrinterStatusCode.WrongTagType) != 0)
            {
                sb.Append("WrongTagType ");
            }
            if ((statusCode & EPrinterStatusCode.TemperatureTooLow) != 0)
            {
                sb.Append("TemperatureTooLow ");
            }
            if ((statusCode & EPrinterStatusCode.TemperatureTooHigh) != 0)
            {
                sb.Append("TemperatureTooHigh ");
            }
            if ((statusCode & EPrinterStatusCode.OtherError) != 0)
            {
                sb.Append("OtherError ");
            }
            if ((statusCode & EPrinterStatusCode.RibbonJam) != 0)
            {
                sb.Append("RibbonJam ");
            }
            if ((statusCode & EPrinterStatusCode.PrintingDeviceOpen) != 0)
            {
                sb.Append("PrintingDeviceOpen ");
            }
            if ((statusCode & EPrinterStatusCode.TonerEmpty) != 0)
            {
                sb.Append("TonerEmpty ");
            }
            if ((statusCode & EPrinterStatusCode.LabelTrayFilled) != 0)
            {
                sb.Append("LabelTrayFilled ");
            }
            if ((statusCode & EPrinterStatusCode.BufferReached) != 0)
            {
                sb.Append("BufferReached ");
            }
            if ((statusCode & EPrinterStatusCode.CutDeviceError) != 0)
            {
                sb.Append("CutDeviceError ");
            }
            if ((statusCode & EPrinterStatusCode.PaperPositionError) != 0)
            {
                sb.Append("PaperPositionError ");
            }
            if ((statusCode & EPrinterStatusCode.Warning) != 0)
            {
                sb.Append("Warning ");
            }
            if ((statusCode & EPrinterStatusCode.CommandError) != 0)
            {
                sb.Append("CommandError ");
            }
            // The message is appended after a comma only when it is non-empty, so the one-argument
            // constructor's empty default adds nothing.
            if (statusMessage.Length > 0)
            {
                sb.Append(", statusmessage is: ");
                sb.Append(statusMessage);
            }
            return sb.ToString();
        }
    }
}
