/*
 * Carries protocol and firmware identification for a device and formats it as one line. The
 * parameterless constructor fills in placeholder text and a 1970-01-01 date for anything unknown.
 */
using System;

namespace Connect.Core.Devices
{
    public class ProtocolVersion
    {
        public override string ToString()
        {
            // Dates are converted with ToUniversalTime, so a date whose Kind is Unspecified, such
            // as the 1970 defaults, is treated as local time and shifted by the local offset.
            return "Protocol title: '" + ProtocolTitle + "', protocol date: "
                + ProtocolDate.ToUniversalTime() + ", firmware version: '"
                + firmwareVersion + "', firmware date: "
                + firmwareDate.ToUniversalTime();
        }

        private readonly string firmwareVersion = "No firmware version available";

        private DateTime firmwareDate = new DateTime(1970, 1, 1);

        public ProtocolVersion(string protocolTitle, DateTime protocolDate,
            string firmwareVersion, DateTime firmwareDate)
        {
            ProtocolTitle = protocolTitle;
            ProtocolDate = protocolDate;
            this.firmwareVersion = firmwareVersion;
            this.firmwareDate = firmwareDate;
        }

        public ProtocolVersion()
        {
            ProtocolDate = new DateTime(1970, 1, 1);
            ProtocolTitle = "No title available";
        }

        public string ProtocolTitle { get; set; }

        public DateTime ProtocolDate { get; set; }
    }
}
