namespace Connect.Core.Devices.RfidDevice
{
    /// <summary>How well a tag was read: its signal strength and the antenna that saw it.</summary>
    public class Quality
    {
        public Quality(int rssi, int antenna)
        {
            Rssi = rssi;
            Antenna = antenna;
        }

        public int Rssi { get; private set; }

        public int Antenna { get; private set; }
    }
}
