/*
 * Wraps one antenna's configuration and delegates from its AntennaSourceParameters and gives it a
 * ConnectionGuard of its own. ProbeOnConnect and the parameters' antenna probe delegate are handed
 * to that guard with the antenna's name, internal id and first probe delay, and its poll and
 * reconnect intervals come from the same parameters. GetAntennaState reads the guard's connection
 * state.
 */
namespace Connect.Core.Devices.RfidDevice
{
    /// <summary>
    /// One antenna of a reader, built from its AntennaSourceParameters; its own ConnectionGuard
    /// watches it through the antenna probe.
    /// </summary>
    public class AntennaSource
    {
        private readonly AntennaSourceParameters _parameters;

        public AntennaSource(AntennaSourceParameters parameters)
        {
            // Kept rather than copied, so Name, InternalId and RfPower read the configuration
            // object on each call and follow changes made to it.
            _parameters = parameters;
            var configuration = parameters.AntennaSourceConfiguration;
            ConnectionGuard = new ConnectionGuard(ProbeOnConnect, null, null, parameters.ProbeAntennaConnectionStatusDelegate,
                null, null, null, null, configuration.Name, (short)configuration.InternalId, parameters.FirstProbeDelay);
            ConnectionGuard.ConnectionStatusPollInterval = parameters.ConnectionStatusPollInterval;
            ConnectionGuard.ReconnectInterval = parameters.ReconnectPollInterval;
        }

        public ConnectionGuard ConnectionGuard { get; private set; }

        public string Name
        {
            get { return _parameters.AntennaSourceConfiguration.Name; }
        }

        public int InternalId
        {
            get { return _parameters.AntennaSourceConfiguration.InternalId; }
        }

        /// <summary>The device's value when it can tell it, else the configured one.</summary>
        public short RfPower
        {
            get
            {
                // The delegate is asked with this antenna's InternalId.
                return _parameters.GetRfPowerDelegate != null
                    ? _parameters.GetRfPowerDelegate(InternalId)
                    : _parameters.AntennaSourceConfiguration.RfPower;
            }
        }

        public ConnectionGuard.State GetAntennaState
        {
            get { return ConnectionGuard.ConnectionState; }
        }

        private void ProbeOnConnect()
        {
            // With CanProbeConnectionStatus false the probe is skipped and this passes; otherwise
            // a false answer for this antenna's InternalId ends in a DeviceException.
            if (_parameters.CanProbeConnectionStatus && !_parameters.ProbeAntennaConnectionStatusDelegate(InternalId))
            {
                throw new DeviceException("Antenna " + Name + " is not connected.");
            }
        }
    }
}
