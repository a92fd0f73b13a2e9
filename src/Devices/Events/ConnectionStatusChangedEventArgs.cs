/*
 * Event data for a connection change: a connected flag, an optional exception giving the
 * disconnect cause and an optional connection info string, with the constructor chosen deciding
 * which of these are filled.
 */
using System;

namespace Connect.Core.Devices.Events
{
    public class ConnectionStatusChangedEventArgs : EventArgs
    {
        /// <summary>
        /// With only the flag, both DisconnectedReason and ConnectionInfo stay null.
        /// </summary>
        public ConnectionStatusChangedEventArgs(bool connected)
        {
            Connected = connected;
            DisconnectedReason = null;
        }

        public ConnectionStatusChangedEventArgs(bool connected, Exception disconnectedReason)
        {
            Connected = connected;
            DisconnectedReason = disconnectedReason;
        }

        public ConnectionStatusChangedEventArgs(bool connected, Exception disconnectedReason, string connectionInfo)
        {
            Connected = connected;
            DisconnectedReason = disconnectedReason;
            ConnectionInfo = connectionInfo;
        }

        /// <summary>
        /// Indicates whether the sensor is connected
        /// </summary>
        public bool Connected { get; private set; }

        /// <summary>
        /// If disconnection happens, this exception contains the reason
        /// </summary>
        public Exception DisconnectedReason { get; private set; }

        /// <summary>
        /// Only the three-argument constructor sets this; the other two leave it null.
        /// </summary>
        public string ConnectionInfo { get; private set; }
    }
}
