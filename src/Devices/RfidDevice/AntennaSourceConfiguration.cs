/*
 * Holds the editable settings for one antenna: name, id, connection flags, RF power, three timing
 * intervals and a power range. The intervals are stored as TimeSpan fields but read and written
 * through SerializableTimeSpan wrappers. MinPower, MaxPower, AddPowerLevel and AntennaPowerRange
 * all work on the same PowerRange object held in _powerRange. The parameterless constructor sets
 * that range to (-1, -1, null). The full constructor builds the range from the given bounds and
 * logs every argument at debug level.
 */
using System;
using System.Xml.Serialization;
using Connect.Tools;
using Connect.Tools.Serialization;
using Connect.Core.Devices.Configuration;
using Connect.Tools.Logging;

namespace Connect.Core.Devices.RfidDevice
{
    public class AntennaSourceConfiguration
    {
        /// <summary>
        /// The full constructor raises this from 0 to 1 when connected is true. Nothing else in the
        /// class reads or changes it.
        /// </summary>
        private ushort _connectedAntennas; //не для конфигурирования -> не property
        private TimeSpan _connectionStatusPollInterval;
        private TimeSpan _reconnectPollInterval;
        private TimeSpan _dwellTime;
        /// <summary>
        /// Each instance fetches its own logger. Only the full constructor writes to it.
        /// </summary>
        private ILog _logger = LogManager.GetLogger(typeof(AntennaSourceConfiguration));
        /// <summary>
        /// Both constructors replace this initial object, so its default contents are never seen
        /// through the properties.
        /// </summary>
        private PowerRange _powerRange = new PowerRange();

        //базовый конструктор нужен для XmlSerialize не трогать
        public AntennaSourceConfiguration()
        {
            // A -1 bound and null additional levels mark a range that was never configured. With
            // null levels, AddPowerLevel reads back as an empty string.
            _powerRange = new PowerRange(-1, -1, null);
        }

        /// <summary>
        /// internalId is a ushort but is stored in the int InternalId, so a value built here always
        /// lies in 0 to 65535.
        /// </summary>
        public AntennaSourceConfiguration(string name,
            ushort internalId,
            short rfPower,
            bool probeConnectionStatus,
            bool connected,
            TimeSpan connectionStatusPollInterval,
            TimeSpan reconnectPollInterval,
            TimeSpan dwellTime,
            short minPower,
            short maxPower,
            short[] addPower
            )
        {
            Name = name;
            InternalId = internalId;
            ProbeConnectionStatus = probeConnectionStatus;
            RfPower = rfPower;
            Connected = connected;
            if (connected)
            {
                _connectedAntennas++;
            }
            _connectionStatusPollInterval = connectionStatusPollInterval;
            _reconnectPollInterval = reconnectPollInterval;
            _dwellTime = dwellTime;
            _powerRange = new PowerRange(minPower, maxPower, addPower);
            // The log line is built from the arguments, apart from the range, which is printed
            // through PowerRange.ToString.
            _logger.Debug("New AntennaSourceConfiguration: name: " + name + ", internalId: " + internalId +
                ", rfPower: " + rfPower + ", probeConnectionStatus:" + probeConnectionStatus + ", connected:" +
                connected + ", connectionStatusPollInterval:" + connectionStatusPollInterval +
                ", reconnectPollInterval: " + reconnectPollInterval + ",  powerRange: " +
                (_powerRange == null ? "null" : _powerRange.ToString()) + ", dwellTime: " + dwellTime);
        }

        [DeviceProperty(DisplayName = "Name", Category = "General", Description = "", Visibility = DevicePropertyVisibility.Visible)]
        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// Unlike its neighbours it has no DeviceProperty attribute, and neither constructor sets
        /// it, so it stays null until assigned.
        /// </summary>
        public string DeviceName
        {
            get;
            set;
        }

        [DeviceProperty(DisplayName = "Internal Id", Category = "General", Description = "", Visibility = DevicePropertyVisibility.Visible)]
        public int InternalId
        {
            get;
            set;
        }

        [DeviceProperty(DisplayName = "Connected", Category = "General", Description = "", Visibility = DevicePropertyVisibility.Visible)]
        public bool Connected
        {
            get;
            set;
        }

        [DeviceProperty(DisplayName = "Rf Power", Category = "General", Description = "", Visibility = DevicePropertyVisibility.Visible)]
        public short RfPower
        {
            get;
            set;
        }

        [DeviceProperty(DisplayName = "Probe connection status", Category = "General", Description = "", Visibility = DevicePropertyVisibility.Visible)]
        public bool ProbeConnectionStatus
        {
            get;
            set;
        }

        [DeviceProperty(DisplayName = "Connection status poll interval", Category = "General", Description = "", Visibility = DevicePropertyVisibility.Visible)]
        public SerializableTimeSpan ConnectionStatusPollInterval
        {
            get
            {
                // Each read wraps a copy of the TimeSpan struct, so changing the returned wrapper
                // leaves the field untouched until the setter is called.
                return new SerializableTimeSpan(_connectionStatusPollInterval);
            }
            set
            {
                // Only the wrapped TimeSpan is kept; the wrapper object itself is not stored.
                _connectionStatusPollInterval = value.Value;
            }
        }

        [DeviceProperty(DisplayName = "Reconnect poll interval", Category = "General", Description = "", Visibility = DevicePropertyVisibility.Visible)]
        public SerializableTimeSpan ReconnectPollInterval
        {
            get
            {
                return new SerializableTimeSpan(_reconnectPollInterval);
            }
            set
            {
                _reconnectPollInterval = value.Value;
            }
        }

        [DeviceProperty(DisplayName = "Dwell Time", Category = "General", Description = "", Visibility = DevicePropertyVisibility.Visible)]
        public SerializableTimeSpan DwellTime
        {
            get
            {
                return new SerializableTimeSpan(_dwellTime);
            }
            set
            {
                _dwellTime = value.Value;
            }
        }

        /// <summary>
        /// Marked Invisible. It forwards to whatever PowerRange is currently in _powerRange, so
        /// assigning AntennaPowerRange changes what this returns.
        /// </summary>
        [DeviceProperty(DisplayName = "Min power", Category = "General", Description = "", Visibility = DevicePropertyVisibility.Invisible)]
        public short MinPower
        {
            get
            {
                return _powerRange.MinPower;
            }
            set
            {
                _powerRange.MinPower = value;
            }
        }

        [DeviceProperty(DisplayName = "Max power", Category = "General", Description = "", Visibility = DevicePropertyVisibility.Invisible)]
        public short MaxPower
        {
            get
            {
                return _powerRange.MaxPower;
            }
            set
            {
                _powerRange.MaxPower = value;
            }
        }

        /// <summary>
        /// XmlIgnore keeps XmlSerializer from writing this text form of the additional levels.
        /// </summary>
        [DeviceProperty(Visibility = DevicePropertyVisibility.Invisible)]
        [XmlIgnore]
        public string AddPowerLevel
        {
            get
            {
                // Both the range and its level array are checked, so a missing range or missing
                // levels reads as an empty string instead of failing.
                if (_powerRange != null && _powerRange.AdditionalLevels != null)
                {
                    // The levels are joined with a single space.
                    return _powerRange.AdditionalLevels.StringFromArray(' ');
                }
                else
                {
                    return string.Empty;
                }
            }
            set
            {
                // Parsing accepts space, comma, semicolon or tab as separators, while the getter
                // writes only spaces.
                _powerRange.AdditionalLevels = BinTools.ArrayFromStringSigned(value, new char[] { ' ', ',', ';', '\t' });
            }
        }

        [DeviceProperty(DisplayName = "Antenna Power Range", Category = "General", Description = "", Visibility = DevicePropertyVisibility.Visible)]
        public PowerRange AntennaPowerRange
        {
            get
            {
                return _powerRange;
            }
            set
            {
                _powerRange = value;
            }
        }

        /// <summary>
        ///переопределен для правильного отображения в попапке
        /// </summary>
        public override string ToString()
        {
            // Returns null when Name was never set, as after the parameterless constructor.
            return Name;
        }

    }
}
