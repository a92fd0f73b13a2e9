/*
 * Bundles everything needed to drive one antenna. This covers the owning device, its
 * AntennaSourceConfiguration, capability flags, a tag list and timing values. It also holds
 * delegates for activation, deactivation, connection probing and reading, setting and checking RF
 * power, each taking an int as its first argument. Every property has a private setter, and only
 * the constructors assign them, so the values stay fixed once an instance is built. The full
 * constructor stores each argument as given, with no checks.
 */
using System;
using Connect.Tools.Logging;

namespace Connect.Core.Devices.RfidDevice
{
    public class AntennaSourceParameters
    {
        public IRfidDevice RfidDevice
        {
            get;
            private set;
        }

        /// <summary>
        /// The timing values on this class are passed in separately from this configuration's
        /// intervals, so the two can differ.
        /// </summary>
        public AntennaSourceConfiguration AntennaSourceConfiguration
        {
            get;
            private set;
        }

        /// <summary>
        /// RF Power is adjustable  for this antenna
        /// </summary>
        public bool RFPowerAdjustable
        {
            get;
            private set;
        }

        /// <summary>
        /// Antenna can report its connection status
        /// </summary>
        public bool CanProbeConnectionStatus
        {
            get;
            private set;
        }

        public TagList TagList { get; private set; }
       
        /// <summary>
        /// Probe interval for connection status
        /// </summary>
        public TimeSpan ConnectionStatusPollInterval
        {
            get;
            private set;
        }

        /// <summary>
        /// Attempt to reconnect interval
        /// </summary>
        public TimeSpan ReconnectPollInterval
        {
            get;
            private set;
        }

        /// <summary>
        /// Dwel time
        /// </summary>
        public TimeSpan DwellTime
        {
            get;
            private set;
        }

        /// <summary>
        /// Null after the parameterless constructor, as are the other delegates.
        /// </summary>
        public Action<int> ActivateDelegate
        {
            get;
            private set;
        }

        public Action<int> DeactivateDelegate
        {
            get;
            private set;
        }

        public Func<int, bool> ProbeAntennaConnectionStatusDelegate
        {
            get;
            private set;
        }

        public Func<int, short> GetRfPowerDelegate
        {
            get;
            private set;
        }

        public Action<int, short> SetRfPowerDelegate
        {
            get;
            private set;
        }
        /// <summary>
        /// Unlike GetRfPowerDelegate it returns nothing, so a caller gets no value back from the
        /// check.
        /// </summary>
        public Action<int, short> CheckRfPowerValidityDelegate
        {
            get;
            private set;
        }

        /// <summary>
        /// The full constructor takes this as an argument and does not derive it from the
        /// configuration.
        /// </summary>
        public ushort DeviceAntennaCount
        {
            get;
            private set;
        }

        public bool ShowTaglistChanged
        {
            get;
            private set;
        }

        /// <summary>
        /// Kept as a ushort, not as a TimeSpan like the other timing properties.
        /// </summary>
        public ushort FirstProbeDelay
        {
            get;
            private set;
        }

        private ILog _logger = LogManager.GetLogger(typeof (AntennaSourceParameters));

        /// <summary>
        /// The explicit assignments repeat the default values. CanProbeConnectionStatus,
        /// ShowTaglistChanged and FirstProbeDelay also stay at their defaults, and all three
        /// intervals stay at TimeSpan.Zero.
        /// </summary>
        public AntennaSourceParameters()
        {
            DeviceAntennaCount = 0;
            CheckRfPowerValidityDelegate = null;
            SetRfPowerDelegate = null;
            GetRfPowerDelegate = null;
            TagList = null;
            RFPowerAdjustable = false;
            RfidDevice = null;
            // This builds an empty configuration with a null Name and a (-1, -1, null) power
            // range, so AntennaSourceConfiguration is never null after this constructor.
            AntennaSourceConfiguration = new AntennaSourceConfiguration();
        }

        /// <summary>
        /// References are stored as passed, so a null device, config, tag list or delegate stays
        /// null. The configuration object is shared with the caller, not copied, so later edits to
        /// it show through this instance.
        /// </summary>
        public AntennaSourceParameters(IRfidDevice rfidDevice,
                                       AntennaSourceConfiguration config,
                                       bool rfPowerAdjustable,
                                       bool canProbeConnectionStatus,
                                       TagList tagList,
                                       TimeSpan connectionStatusPollInterval,
                                       TimeSpan reconnectPollInterval,
                                       TimeSpan dwellTime,
                                       Action<int> activateDelegate,
                                       Action<int> deactivateDelegate,
                                       Func<int, bool> probeAntennaConnectionStatusDelegate,
                                       Action<int,short> setRfPowerDelegate,
                                       Func<int, short> getRfPowerDelegate,
                                       Action<int,short> checkRfPowerValidityDelegate,
                                       ushort deviceAntennaCount,
                                       bool showTaglistChanged,
                                       ushort firstProbeDelay)
        {
            RfidDevice = rfidDevice;
            AntennaSourceConfiguration = config;
            RFPowerAdjustable = rfPowerAdjustable;
            CanProbeConnectionStatus = canProbeConnectionStatus;
            TagList = tagList;
            // This interval comes from its own argument and is not read from
            // config.ConnectionStatusPollInterval, so a caller must keep the two consistent
            // itself.
            ConnectionStatusPollInterval = connectionStatusPollInterval;
            ReconnectPollInterval = reconnectPollInterval;
            DwellTime = dwellTime;
            ActivateDelegate = activateDelegate;
            DeactivateDelegate = deactivateDelegate;
            ProbeAntennaConnectionStatusDelegate = probeAntennaConnectionStatusDelegate;
            SetRfPowerDelegate = setRfPowerDelegate;
            GetRfPowerDelegate = getRfPowerDelegate;
            CheckRfPowerValidityDelegate = checkRfPowerValidityDelegate;
            DeviceAntennaCount = deviceAntennaCount;
            ShowTaglistChanged = showTaglistChanged;
            FirstProbeDelay = firstProbeDelay;
        }
    }
}
