using System;

namespace Connect.Core.Devices.Events
{
    public class InputChangedEventArgs:EventArgs
    {
        public InputChangedEventArgs(int port, bool state)
        {
            Port = port;
            State = state;
            // A fixed placeholder date marking that no detection time was supplied; compare
            // against it instead of using the value as a real time.
            TimeStamp = new DateTime(1978, 1, 1);
        }

        public InputChangedEventArgs(int port, bool state, DateTime date)
        {
            Port = port;
            State = state;
            TimeStamp = date;
        }

        public int Port { get; private set; }

        public bool State { get; private set; }

        /// <summary>
        /// Contains the Date and Time of the detection of the input change
        /// </summary>
        public DateTime TimeStamp { get; private set; }
    }
}
