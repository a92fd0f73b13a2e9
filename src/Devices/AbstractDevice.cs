/*
 * Supplies the shared lifecycle for concrete devices: a ConnectionGuard built in the constructor
 * drives connecting, disconnecting, probing, reconnecting, version checking and dispatcher
 * open/close through delegates into this class, while a command dispatcher created by
 * CreateCommandDispatcher carries request/response traffic over the configured ITransport. The
 * constructor also applies DevicePropertyAttribute defaults by reflection. Init must succeed
 * before the Assert* checks, Version or Activate will pass. Start or Connect then runs
 * InternalConnect (optional one-time reset, dispatcher open, guard connect), and
 * Activate/Deactivate switch tag reading under _lifecycleLock, optionally with an
 * auto-deactivation timer. The SendDevice* methods, raw-data arrivals and dispatcher errors all
 * feed success or failure back into the guard, and Dispose tears down guard, timer, derived
 * resources and dispatcher in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Connect.Core.Devices.Configuration;
using Connect.Core.Devices.Events;
using Connect.Core.IO.Protocol;
using Connect.Core.IO.Transport;
using Connect.Tools;
using Connect.Tools.Logging;
using Connect.Tools.Serialization;
using System.Globalization;

namespace Connect.Core.Devices
{
    /// <summary>
    /// Abstract base device. Every device should derive from this class
    /// </summary>
    public abstract class AbstractDevice : IDevice
    {
        /// <summary>
        /// The device logger
        /// </summary>
        private ILog _logger = LogManager.GetLogger(typeof (AbstractDevice));

        /// <summary>
        /// The name of the device.
        /// </summary>
        private string _name = "unknown";

        /// <summary>
        /// The version of the device.
        /// </summary>
        private string _version;

        /// <summary>
        /// Indicates whether the device is active, default is false.
        /// </summary>
        private bool _active = false;

        /// <summary>
        /// Flag to detect double free of the device.
        /// </summary>
        private bool _disposed = false;

        /// <summary>
        /// The default communication timeout for devices.
        /// This value is overriden by the config value.
        /// </summary>
        private TimeSpan _communicationTimeout = new TimeSpan(0, 0, 0, 0, 5000);

        protected readonly object _transportLock = new object();

        /// <summary>
        /// Serialises Activate, Deactivate, Init and the activation timer. _deviceLock below is taken
        /// only by Dispose.
        /// </summary>
        private readonly object _lifecycleLock = new object();
        private readonly object _deviceLock = new object();

        /// <summary>
        /// The transport used to communicate with the device
        /// </summary>
        private ITransport _transport;

        /// <summary>
        /// a task holds if a device is actively listening for tags.
        /// Associated with ActiveTimeout.
        /// </summary>
        private SequentialTask _activeTimer;

        /// <summary>
        /// The protocol parser of the device
        /// </summary>
        private EProtocolFormat _protocolFormat = EProtocolFormat.Binary;

        /// <summary>
        /// Holds the selected ProtocolLogtype
        /// </summary>
        private EProtocolLogtype _protocolLogtype;

        /// <summary>
        /// Holds the current state of the device.
        /// </summary>
        private bool _readyToConnect;

        /// <summary>
        /// Holds wether the connect method was called or not.
        /// </summary>
        private bool _doConnect;

        /// <summary>
        /// Holds the IConnectionGuard of the device
        /// </summary>
        private ConnectionGuard _connectionGuard;

        /// <summary>
        /// The protocol versions supported by the device.
        /// </summary>
        private ProtocolVersion[] _supportedProtocolVersions;

        /// <summary>
        /// The time to wait after a reset of the device
        /// before initialization takes place
        /// </summary>
        private TimeSpan _timeToWaitAfterReset = new TimeSpan(0, 0, 0, 0, 10000);

        /// <summary>
        /// Indicates whether the device has already been reset completely
        /// This prevents infinite reset-reconnect loops of the device.
        /// </summary>
        private bool _resetDone = false;

        /// <summary>
        /// Timestamp for last received data.
        /// </summary>
        private int _lastDataReceived;

        /// <summary>
        /// With AcceptUnsupportedVersion set, the default "*" makes AssertVersion accept any device
        /// version; a concrete string accepts only that exact version.
        /// </summary>
        private string _acceptedUnsupportedVersion = "*";

        /// <summary>
        /// returns if the device should run in a 32 bit environment
        /// </summary>
        [DeviceProperty(Visibility = DevicePropertyVisibility.Invisible)]
        [XmlIgnore]
        public abstract bool Requires32Bit { get; }

        /// <summary>
        /// When overridden indicates wether the device can be reset or not.
        /// </summary>
        [DeviceProperty(Visibility = DevicePropertyVisibility.Invisible)]
        [XmlIgnore]
        public abstract bool IsResettable { get; }

		/// <summary>
		/// Probe the connection of the reader. 
		/// Should not throw any exceptions.
		/// </summary>
		protected abstract bool ProbeConnectionStatus();

        /// <summary>
        /// Init device specific stuff. This method is called after the device has been created
        /// by the DeviceBuilder and allows initialization processes which are not allowed in the
        /// constructor, especially calling virtual methods of the derived class.
        /// All device settings are applied in the constructor, so all Devices can access this properties
        /// Devices that uses Init() should override this method
        /// </summary>
        protected abstract void InitImpl();

        /// <summary>
        /// Dispose device specific stuff. This method is called when the device should dispose itself.
        /// Devices that uses Init() should override this method
        /// Since Disposed can be called multiple times its recommended to first check if disposal has already been done
        /// </summary>
        protected abstract void DisposeImpl();

		/// <summary>
		/// Device specific thread initialization. 
		/// This method is called in the CONNECTTHREAD thread context and reports communication errors with this thread afterwards.
		/// </summary>
		protected abstract void ConnectImpl();

        /// <summary>
        /// Device specific disconnection.
        /// This method is called after ConnectThreadDelegate returns or if communication with device failed and thus CONNECTTHREAD terminated.
        /// </summary>
        protected abstract void DisconnectImpl();

        /// <summary>
        /// Activates the device, so the reader will continuously reads tags
        /// </summary>
        /// <returns></returns>
        protected abstract void ActivateImpl();

        /// <summary>
        /// Deactivates the device
        /// </summary>
        /// <returns></returns>
        protected abstract void DeactivateImpl();

        /// <summary>
        /// Resets the device. After Reset() returns, the device shall be available again without needing to reconnect
        /// </summary>
        protected abstract void ResetImpl();

        /// <summary>
        /// Raised by Start when it only signals readiness or has started connecting, and by
        /// Disconnect after it resets the flags.
        /// </summary>
        public event EventHandler<ReadyToConnectChangedEventArgs> ReadyToConnectChanged;

        /// <summary>
        /// Raised synchronously by OnConnectionStatusChanged, after ConnectionStatusChangedAsync
        /// has been dispatched, whenever the guard reports a status change.
        /// </summary>
        public event EventHandler<ConnectionStatusChangedEventArgs> ConnectionStatusChanged;

        /// <summary>
        /// Dispatched through EventsHelper.AsyncEvent before the synchronous
        /// ConnectionStatusChanged handlers run.
        /// </summary>
        public event EventHandler<ConnectionStatusChangedEventArgs> ConnectionStatusChangedAsync;

        public event EventHandler<DeviceWarningEventArgs> DeviceWarning;

        /// <summary>
        /// Raised through OnDeviceError; in this class that happens when an asynchronous start
        /// fails while ConnectRequired is true, because no caller is waiting for an exception.
        /// </summary>
        public event EventHandler<DeviceErrorEventArgs> DeviceError;

        /// <summary>
        /// Raised after Activate succeeds and after every Deactivate that found the device active,
        /// including one whose DeactivateImpl threw.
        /// </summary>
        public event EventHandler<ActivationStatusChangedEventArgs> ActivationStatusChanged;

		/// <summary>
		/// Gets the protocol used by the Reader.
		/// In case the reader uses ASCII or BINARY, the corresponding Logifier receiver class
		/// is created in the constructor of the AbstractDevice.
		/// </summary>
		[XmlIgnore]
        [DeviceProperty(Visibility = DevicePropertyVisibility.Invisible)]
        public virtual EProtocolFormat ProtocolFormat
        {
            get { return _protocolFormat; }
            private set { _protocolFormat = value; }
        }

        /// <summary>
        /// Gets the protocol logging type for the command dispatcher.
        /// </summary>
        [XmlIgnore]
        [DeviceProperty(Visibility = DevicePropertyVisibility.Invisible)]
        public virtual EProtocolLogtype ProtocolLogtype
        {
            get { return _protocolLogtype; }
            private set { _protocolLogtype = value; }
        }

        /// <summary>
        /// Gets a value indicating whether large data messages sent to device will not be logged
        /// </summary>
        [XmlIgnore]
        [DeviceProperty(Visibility = DevicePropertyVisibility.Invisible)]
        public virtual bool SkipLogOfLargeData
        {
            get { return false; }
        }

        /// <summary>
        /// Gets a value indicating wether we should log information about large data packages to device
        /// </summary>
        [XmlIgnore]
        [DeviceProperty(Visibility = DevicePropertyVisibility.Invisible)]
        public virtual int LargeDataLimit
        {
            get { return 200; }
        }

        /// <summary>
        /// Gets the connection guard of the device.
        /// </summary>
        [XmlIgnore]
        [DeviceProperty(Visibility = DevicePropertyVisibility.Invisible)]
        public ConnectionGuard ConnectionGuard
        {
            get { return _connectionGuard; }
        }

        /// <summary>
        /// Mirrors _active, which only Activate, Deactivate and ConnectionGuard_ConnectionChanged
        /// change; it says nothing about whether the connection is still up.
        /// </summary>
        [DeviceProperty(Visibility = DevicePropertyVisibility.Invisible)]
        [XmlIgnore]
        public bool Active
        {
            get { return _active; }
        }

        /// <summary>
        /// True after Start returns early because AutoConnect is false and Connect has not been
        /// called, and after Disconnect; false once Start has connected or scheduled an
        /// asynchronous connect.
        /// </summary>
        [DeviceProperty(Visibility = DevicePropertyVisibility.Invisible)]
        [XmlIgnore]
        public bool ReadyToConnect
        {
            get { return _readyToConnect; }
        }

        /// <summary>
        /// Read from the guard; a device in the Connecting state is not Connected, but
        /// AssertConnected still lets commands through in that state.
        /// </summary>
        [XmlIgnore]
        [DeviceProperty(Visibility = DevicePropertyVisibility.Invisible)]
        public bool Connected
        {
            get { return _connectionGuard.Connected; }
        }

        [XmlIgnore]
        [DeviceProperty(Visibility = DevicePropertyVisibility.Invisible)] 
        public bool Connecting
        {
            get { return _connectionGuard.Connecting; }
        }

        [DeviceProperty(Visibility = DevicePropertyVisibility.Invisible)]
        [XmlIgnore]
        public bool Reconnecting
        {
            get { return _connectionGuard.Reconnecting; }
        }

        /// <summary>
        /// Taken from the guard, which records the DeviceException passed to
        /// ReportConnectionStatusFailed and similar paths.
        /// </summary>
        [XmlIgnore]
        [DeviceProperty(Visibility = DevicePropertyVisibility.Invisible)]
        public DeviceException DisconnectedReason
        {
            get { return _connectionGuard.DisconnectedReason; }
        }

        /// <summary>
        /// The setter also pushes the name into the guard, because the guard was constructed with
        /// the name current at that time, which is still the default "unknown".
        /// </summary>
        [XmlIgnore]
        [DeviceProperty(Visibility = DevicePropertyVisibility.Invisible)]
        public string Name
        {
            get { return _name; }
            set { _name = value; _connectionGuard.DeviceName = value; }
        }

        /// <summary>
        /// Set true only by a successful Init, and set false again when Init fails and at the end
        /// of Dispose(bool).
        /// </summary>
        [XmlIgnore]
        [DeviceProperty(Visibility = DevicePropertyVisibility.Invisible)]
        public bool Initialized { get; protected set; }

        /// <summary>
        /// Gets or sets the command dispatcher.
        /// </summary>
        [XmlIgnore]
        [DeviceProperty(Visibility = DevicePropertyVisibility.Invisible)]
        protected ICommandDispatcher CommandDispatcher { get; private set; }

        #region common configuration

        /// <summary>
        /// InternalConnect honours this at most once per instance, tracked by _resetDone; on a
        /// device whose IsResettable is false it only logs a warning on every connect.
        /// </summary>
        [DeviceProperty("Reset on first connect", "General", "Specifies whether the reader calls the ResetImpl() method on first connect.", "false", DevicePropertyVisibility.Visible)]
        public virtual bool ResetOnFirstConnect { get; set; }

        /// <summary>
        /// Backs the wait InternalConnect blocks for after ResetImpl; the field starts at 10000 ms,
        /// and a default string that SerializableTimeSpan.Parse rejects leaves that value untouched
        /// because SetDefaultValue swallows the error.
        /// </summary>
        [DeviceProperty("Time to wait after reset", "General", "Specifies the time the to wait after the reset for the reader to come up again.", "10000", DevicePropertyVisibility.Visible)]
        public virtual SerializableTimeSpan TimeToWaitAfterReset
        {
            get {return _timeToWaitAfterReset;}
            set { _timeToWaitAfterReset = value;}
        }

        /// <summary>
        /// Defaults to true in the constructor. When the guard reports a connect,
        /// ConnectionGuard_ConnectionChanged reactivates the device if this is set, and
        /// InternalDisconnect overwrites it with the current Active state so a later reconnect
        /// restores what was running.
        /// </summary>
        [DeviceProperty(
         DisplayName = "Active",
         Category = "General",
         Description = "Specifies whether the reader is scanning for tags.",
         Visibility = DevicePropertyVisibility.Visible)]
        public bool SetActiveOnConnect { get; set; }

        /// <summary>
        /// Has no field of its own: the value lives in the guard, which uses it for its connection
        /// probing.
        /// </summary>
        [DeviceProperty(
            DisplayName = "Connection Status Poll Interval",
            Category = "Timing",
            Description = "Specifies the interval to check the connection to the device.",
            Visibility = DevicePropertyVisibility.Visible)]
        
        public SerializableTimeSpan ConnectionStatusPollInterval
        {
            get { return _connectionGuard.ConnectionStatusPollInterval; }
            set { _connectionGuard.ConnectionStatusPollInterval = value; }
        }

        /// <summary>
        /// Stored in the guard, like the poll interval; the guard's reconnect loop started by
        /// StartReconnect runs on it.
        /// </summary>
        [DeviceProperty(
            DisplayName = "Reconnect Interval",
            Category = "Timing",
            Description = "Specifies the interval to reconnect to the device.",
            Visibility = DevicePropertyVisibility.Visible)]

        public SerializableTimeSpan ReconnectInterval
        {
            get { return _connectionGuard.ReconnectInterval; }
            set { _connectionGuard.ReconnectInterval = value; }
        }


        /// <summary>
        /// The getter wraps the TimeSpan field in a new SerializableTimeSpan on every read. The
        /// setter forwards to an existing dispatcher so later changes take effect; before
        /// CreateCommandDispatcher runs, the field is what the dispatcher constructor receives. The
        /// field is also the default per-attempt wait in SendDeviceRequest and part of the window
        /// in LastDataReceivedTimedOut.
        /// </summary>
        [DeviceProperty("Communication Timeout", "Timing", "The timeout for device communication (the maximum response wait time).", "5s", DevicePropertyVisibility.Visible)]
        public SerializableTimeSpan CommunicationTimeout
        {
            get { return new SerializableTimeSpan(_communicationTimeout); }
            set { _communicationTimeout = value; if (CommandDispatcher != null) {CommandDispatcher.CommunicationTimeout = _communicationTimeout; }}
        }

        /// <summary>
        /// When true, a failed synchronous Start throws and a failed asynchronous start raises
        /// DeviceError; when false, both paths log a warning and hand the device to the guard's
        /// reconnect loop.
        /// </summary>
        [DeviceProperty(
         DisplayName = "Connect Required",
         Category = "General",
         Description = "Is connection on start required?",
         Visibility = DevicePropertyVisibility.Visible)]
        public bool ConnectRequired { get; set; }

        /// <summary>
        /// When true, Start schedules InternalConnect on a task and returns immediately, so
        /// connection failures surface only through AsyncConnect, not to the caller of Start.
        /// </summary>
        [DeviceProperty(
            DisplayName = "Start Async",
            Category = "General",
            DefaultString = "True",
            Description = "Defines if multiple devices are started asynchronously.",
            Visibility = DevicePropertyVisibility.Visible)]
        public bool StartAsync { get; set; }

        /// <summary>
        /// The setter forwards the new transport to an existing dispatcher; CreateCommandDispatcher
        /// copies it only when it is non-null at that moment.
        /// </summary>
        [DeviceProperty(
            DisplayName = "Connection",
            Category = "Connection",
            Description = "The Connection of the device.",
            Visibility = DevicePropertyVisibility.Visible)]
        [XmlIgnore]
        public ITransport Transport
        {
            get { return _transport; }
            set { _transport = value; if (CommandDispatcher != null) { CommandDispatcher.Transport = value; } }
        }

        /// <summary>
        /// Set true by the constructor. Connect and Disconnect throw while it is true, and Start
        /// only holds back from connecting when it is false and no Connect call is pending.
        /// </summary>
        [DeviceProperty("Auto Connect", "Startup", "Specifies whether the device connects automatically instead of waiting for a connect command.", "true", DevicePropertyVisibility.Hidden)]
        public bool AutoConnect { get; set; }

        /// <summary>
        /// Only controls whether lifecycle steps (connect, disconnect, activate, deactivate) are
        /// logged at Info level; behaviour is otherwise unchanged.
        /// </summary>
        [DeviceProperty(
        "Show Device LifeCycle",
        "General",
        "Defines if the device life cycle like activate or connect should be shown.",
        "True",
        DevicePropertyVisibility.Hidden)]
        public bool ShowDeviceLifeCycle { get; set; }

        /// <summary>
        /// The default single entry "*" is treated by AssertVersion as a wildcard, after Trim, so
        /// any reported version counts as supported unless a derived class overrides this list.
        /// </summary>
        [XmlIgnore]
        public virtual string[] SupportedVersions{get {return new[] {"*"};}}
        /// <summary>
        /// Empty by default; AssertVersion consults it only when no supported entry matched.
        /// </summary>
        [XmlIgnore]
        [DeviceProperty(Visibility = DevicePropertyVisibility.Invisible)]
        public virtual string[] DeprecatedVersions { get { return new string[0]; } }

        [DeviceProperty(DisplayName = "Accept unsupported version", Category = "General", Description = "Defines wether unsupported device versions are allowed.", Visibility = DevicePropertyVisibility.Visible)]
        public bool AcceptUnsupportedVersion { get; set; }

        /// <summary>
        /// Compared by exact match, or as a wildcard when it trims to "*", and only while
        /// AcceptUnsupportedVersion is true.
        /// </summary>
        [DeviceProperty(DisplayName = "Accepted unsupported version", Category = "General", Description = "", Visibility = DevicePropertyVisibility.Visible)]
        public string AcceptedUnsupportedVersion
        {
            get { return _acceptedUnsupportedVersion; }
            set { _acceptedUnsupportedVersion = value; }
        }

        /// <summary>
        /// Throws DeviceNotInitializedException until Init succeeds; the value comes only from
        /// SetDeviceVersion or SetUnknownVersion and is null until one of them runs.
        /// </summary>
        [XmlIgnore]
        [DeviceProperty(Visibility = DevicePropertyVisibility.Invisible)]
        public string Version
        {
            get { AssertInitialized(); return _version; }
        }

        /// <summary>
        /// Only used for a debug log line after a successful connect; derived classes may override
        /// it to report a real serial number.
        /// </summary>
        [XmlIgnore]
        [DeviceProperty(Visibility = DevicePropertyVisibility.Invisible)]
        public virtual string SerialNumber
        {
            get { return "unknown"; }
        }

        #endregion

        /// <summary>
        /// The guard receives method groups for connect, disconnect, probe, transport init,
        /// deactivation, dispatcher open/close and version check, so virtual and abstract members
        /// are invoked later by the guard rather than during construction. SetDefaultValues runs
        /// last and overwrites the assignments above for any property whose attribute carries a
        /// DefaultString, for example StartAsync becomes true from "True". A derived constructor
        /// body runs after this one, so values it assigns win over attribute defaults.
        /// </summary>
        public AbstractDevice()
        {
            Initialized = false;
            ShowDeviceLifeCycle = true;
            AutoConnect = true;
            ConnectRequired = false;

            SetActiveOnConnect = true;
            // Name is still "unknown" here, which is why both the Name setter and Init hand the
            // current name to the guard afterwards.
            _connectionGuard = new ConnectionGuard(
                ConnectImpl,
                DisconnectImpl,
                ProbeConnectionStatus,
                null,
                InitTransportImpl,
                Deactivate,
                CommandDispatcherHandler,
                AssertVersion,
                Name,
                internalId: -1
                , firstProbeDelay: 0);

            // All guard status changes flow through ConnectionGuard_ConnectionChanged, which
            // republishes them and may reactivate the device.
            _connectionGuard.ConnectionStatusChanged += ConnectionGuard_ConnectionChanged;
            _connectionGuard.ConnectionStatusPollInterval = ConnectionStatusPollInterval.Value;

            SetDefaultValues();
        }

        /// <summary>
        /// Runs only if Dispose() was never called, because Dispose suppresses finalization;
        /// Dispose(false) skips managed cleanup and only marks the device uninitialized and
        /// disposed.
        /// </summary>
        ~AbstractDevice()
        {
            Dispose(false);
        }

        /// <summary>
        /// Reads _version directly rather than Version, so it does not throw before Init has
        /// succeeded.
        /// </summary>
        public override string ToString()
        {
            return string.Format(_nameFormatString, GetType().Name, _name, _version, GetConnectionInfo(), _connectionGuard.ConnectionState);
        }

        /// <summary>
        /// Order: optional one-time reset, opening the dispatcher, copying connection info into the
        /// guard, then the guard's Connect. A TransportException escaping these steps becomes
        /// DeviceNotReachableException and anything else is wrapped in DeviceException, so callers
        /// never see the raw transport error.
        /// </summary>
        internal void InternalConnect()
        {
            try
            {
                // Example: ResetOnFirstConnect true on a device whose IsResettable is false only
                // logs this warning on every connect and goes straight to the normal open and
                // connect.
                if (ResetOnFirstConnect && !IsResettable)
                {
                    _logger.Warn("ResetOnFirstConnect is set but this device does not support reset");
                }
                else
                    if (ResetOnFirstConnect && !_resetDone)
                {
                    OpenCommandDispatcher();
                    // Set before ResetImpl runs, so a reset that throws is still counted as done
                    // and is not retried on later connects, which prevents reset-reconnect loops.
                    _resetDone = true;
                    try
                    {
                        // Reset failures are only logged at Debug level; connecting continues
                        // after the wait regardless.
                        ResetImpl();
                    }
                    catch (Exception ex)
                    {
                        _logger.Debug("Exception during resetting the reader", ex);
                    }
                    try
                    {
                        // The dispatcher is closed before waiting because the device is expected
                        // to drop and come back during the reset.
                        CloseCommandDispatcher();
                    }
                    catch(Exception ex)
                    {
                        _logger.Debug("Exception during closing PrtocolEngine", ex);
                    }
                    _logger.Info("Waiting for reset of reader " + _name + " to complete...");
                    // Blocks the connecting thread for the full reset delay, for example 10000 ms
                    // with the default; with StartAsync false this also blocks the caller of
                    // Start.
                    Task.Delay((int) (_timeToWaitAfterReset.TotalMilliseconds)).Wait();
                    _logger.Info("Continuing to connect to reader " + _name);
                }

                // Opened again here because the reset branch closed it; on the non-reset path this
                // is the first and only open.
                OpenCommandDispatcher();

                if (ShowDeviceLifeCycle)
                {
                    _logger.Info("Connecting to device " + Name + ".");
                }
                if (Transport != null)
                {
                    // Copied only when a transport is set, so the guard otherwise keeps whatever
                    // connection info it already had.
                    _connectionGuard.ConnectionInfo = Transport.ConnectionInfo;
                }

                _connectionGuard.Connect();
                _logger.Info("Connected to device '" + _name + "' at " + GetConnectionInfo() + ".");
                _logger.Debug("Device " + _name + " has serial number '" + SerialNumber + "'.");
            }
            catch (Exception ex)
            {
                if (ex is TransportException)
                    throw new DeviceNotReachableException("Failed to reach device.", ex);

                throw new DeviceException("Connect of device failed at " + GetConnectionInfo() + ".", ex);
            }
        }

        /// <summary>
        /// Fire-and-forget: Start does not wait on this task, and every outcome of it is handled
        /// inside AsyncConnect.
        /// </summary>
        private void InternalConnectAsync()
        {
            Task.Factory.StartNew(AsyncConnect, TaskCreationOptions.None);
        }

        private void AsyncConnect()
        {
            try
            {
                InternalConnect();
            }
            catch (Exception ex)
            {
                // Nobody waits on this task, so a required connection that fails is reported
                // through DeviceError.
                if (ConnectRequired)
                {
                    OnDeviceError(new DeviceErrorEventArgs(new DeviceException("Connect of device failed at " + GetConnectionInfo() + ".", ex)));
                    return;
                }

                _logger.Warn("Failed to connect device " + Name + " at " + GetConnectionInfo() + ". "
                    + "Device is configured that a connection is not required on startup, connection attempts will be made at regular intervals.", ex);

                // Leaves retrying to the guard, which reconnects at ReconnectInterval.
                _connectionGuard.StartReconnect();
            }
        }

        /// <summary>
        /// Deactivates before the guard disconnects, and stops listening to ConnectionClosed before
        /// closing, so an intentional close is not reported as a connection failure. Every
        /// exception is logged at Debug level and swallowed, so callers cannot tell whether the
        /// disconnect succeeded.
        /// </summary>
        internal void InternalDisconnect()
        {
            try
            {
                // Save the status to reconnect in a decent state as soon as connection is reestablished
                if (Connected)
                {
                    // Only saved while still connected, so after the connection was already lost
                    // the previously stored preference is kept.
                    SetActiveOnConnect = Active;
                }

                Deactivate();

                if (ShowDeviceLifeCycle)
                {
                    _logger.Info("Disconnecting from device " + Name + ".");
                }

                _connectionGuard.Disconnect();

                try
                {
                    // Close transports after potentially blocking request, because of possible outstanding read/write operations of other tasks.
                    if (CommandDispatcher != null)
                    {
                        CommandDispatcher.ConnectionClosed -= commandDispatcher_ConnectionClosed;
                        CommandDispatcher.Close();
                    }
                }
                catch (Exception ex)
                {
                    _logger.Debug("Error closing command dispatcher", ex);
                }
            }
            catch (Exception ex)
            {
                _logger.Debug("Disconnect from device '" + _name + "' failed.", ex);
            }
        }

        internal void InternalDisconnectAsync()
        {
            // Disconnect returns before this work finishes; LongRunning lets the blocking guard
            // and dispatcher calls run without occupying a pooled worker thread.
            Task.Factory.StartNew(InternalDisconnect, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Activate the device.
        /// </summary>
        /// <exception cref="T:Connect.Core.Devices.ActivatableException">
        /// in case of unexpected errors during activation.
        /// </exception>
        public void Activate()
        {
			lock (_lifecycleLock)
			{
				// Idempotent: a second call while active does not call ActivateImpl again and
				// raises no event.
				if (_active) return;

				// Requires a successful Init and a guard that is Connected or still Connecting;
				// otherwise the Assert exception propagates unwrapped.
				AssertConnected();

				try
				{
					if (ShowDeviceLifeCycle)
					{
						_logger.Info("Activating device " + Name + ".");
					}

					ActivateImpl();

					// Set only after ActivateImpl returns, so ActivationStatusChanged fires only
					// on success.
					_active = true;

					OnActivationStatusChanged(new ActivationStatusChangedEventArgs(_active));
				}
				catch (Exception e)
				{
					// Any exception, including one thrown by an ActivationStatusChanged handler,
					// leaves the device inactive and is wrapped in ActivatableException.
					_active = false;
					throw new ActivatableException("Failed to activate device.", e);
				}
			}
		}

        /// <summary>
        /// Starts the device reading tags for the specified amount of time. After the specified
        /// time expires the device automatically deactivates itself. Subsequent calls to the
        /// Activate or DeActivateWithTimeout methods reset and restart the timeout. For devices not
        /// supporting this kind of abstraction this method will forward the call to Activate without
        /// setting the specified timeout.
        /// </summary>
        /// <param name="timeout">the activation timeout in ms</param>
        /// <exception cref="T:Connect.Core.Devices.ActivatableException">
        /// in case of unexpected errors during activation.
        /// </exception>
        /// <exception cref="T:Connect.Core.Devices.DeviceNotConnectedException">
        /// if the reader is not connected to the device
        /// </exception>
        public void Activate(int timeout)
        {
            // The lock keeps AutoDeactivate from dropping the timer while it is restarted here.
            lock (_lifecycleLock)
            {
                // Monitor locks are reentrant, so taking _lifecycleLock again inside Activate() is
                // allowed. If the device is already active this returns at once but the timer
                // below is still restarted.
                Activate();

                if (_activeTimer != null)
                {
                    // Example: Activate(3000) followed by Activate(3000) two seconds later
                    // reschedules the timer from the second call, with Timeout.Infinite as the
                    // period so it fires once.
                    _activeTimer.Change(timeout, Timeout.Infinite);
                }
                else
                {
                    // The first timed activation creates the timer; AutoDeactivate disposes it and
                    // sets the field to null, so the next call takes this branch again.
                    _activeTimer = new SequentialTask(AutoDeactivate, timeout, Timeout.Infinite);
                    _activeTimer.Name = "ActiveTimer";
                }
            }
        }
        
        /// <summary>
        /// Deactivates the device.
        /// </summary>
        public void Deactivate()
        {
			lock (_lifecycleLock)
			{
				// No-op when already inactive, which makes repeated calls from InternalDisconnect,
				// the timer and the guard harmless.
				if (!_active) return;

				try
				{

					if (ShowDeviceLifeCycle)
					{
						_logger.Info("Deactivating device " + Name + ".");
					}

					DeactivateImpl();
				}
				finally
				{
					// Runs even when DeactivateImpl throws, so the flag and event always reflect
					// an attempted deactivation while the exception still propagates.
					_active = false;
					OnActivationStatusChanged(new ActivationStatusChangedEventArgs(_active));
					_logger.Debug("Device " + _name + " is deactivated now");
				}
			}
		}

        public void Init()
        {
            // Returns early without taking the lock once Init has succeeded.
            if (Initialized)
                return;

			lock (_lifecycleLock)
			{
				try
				{
					InitImpl();
                    Initialized = true;
                    // The guard is told it is initialized and given the current name only after
                    // InitImpl has succeeded.
                    _connectionGuard.SetInitialized();
                    _connectionGuard.DeviceName = Name;
				}
				catch (Exception ex)
				{
					try
					{
                        // Rolls back to the uninitialized state and lets the derived class release
                        // whatever InitImpl had already set up before the failure.
                        _connectionGuard.ClearInitialized();
                        Initialized = false;
						DisposeImpl();
					}
					catch (Exception ex2)
					{
						// A failing DisposeImpl is only logged, so the caller receives the
						// original initialization error rather than the cleanup error.
						_logger.Warn("Failed initialize of device '" + _name + "' ('" + ex.Message + "') resulted in invocation of dispose, which also failed.", ex2);
					}

					throw new DeviceException("Initialization of device '" + _name + "' failed.", ex);
				}

            }
        }

        /// <summary>
        /// Dispose the device.
        /// </summary>
        public void Dispose()
        {
            _logger.Debug("AbstractDevice: Dispose()");

			// Dispose(true) runs under _deviceLock, and its own _disposed flag makes repeated
			// calls return early.
			lock (_deviceLock)
			{
				Dispose(true);
				GC.SuppressFinalize(this);
			}

            _logger.Debug("Command dispatcher " + (CommandDispatcher == null ? " == null" : " != null"));

            // Dispose(bool) normally disposes and clears the dispatcher already; this block only
            // still finds one when Dispose(bool) hit an exception, for example from DisposeImpl,
            // before reaching that step.
            if (CommandDispatcher != null)
            {
                _logger.Debug("AbstractDevice: calling CommandDispatcher.Dispose()");
                CommandDispatcher.Dispose();
                CommandDispatcher = null;
            }
        }

        /// <summary>
        /// Reports an connection status ok to this device.
        /// </summary>
        protected void ReportConnectionStatusOk()
        {
            // Lets derived classes tell the guard the device answered, for example from
            // unsolicited messages; SendDeviceRequest and SendDeviceMessage call this on every
            // success.
            _connectionGuard.ReportConnectionStatus(true, null);
        }

        /// <summary>
        /// Reports an connection status failed to this device.
        /// </summary>
        /// <param name="reason">The detailed reason of the failure.</param>
        protected void ReportConnectionStatusFailed(DeviceException reason)
        {
            // Marks the connection failed in the guard and records the reason that
            // DisconnectedReason then reports.
            _connectionGuard.ReportConnectionStatus(false, reason);
        }

        /// <summary>
        /// Empty by default; it runs at the start of OpenCommandDispatcher and is also handed to
        /// the guard, so derived classes can (re)build their transport before each open.
        /// </summary>
        protected virtual void InitTransportImpl()
        {
        }

        /// <summary>
        /// The stored value is what Version returns and what AssertVersion checks during connect.
        /// </summary>
        protected void SetDeviceVersion(string version)
        {
            _version = version;
        }

        /// <summary>
        /// Replaces CommandDispatcher with a new instance and subscribes the error and raw-data
        /// handlers; ConnectionClosed is subscribed later, in OpenCommandDispatcher. Timeout and
        /// transport are copied now and also forwarded later by their setters, whereas name, log
        /// type and format are copied only here, so renaming the device afterwards does not rename
        /// the dispatcher.
        /// </summary>
        protected void CreateCommandDispatcher(IMessageParser parser, string name)
        {
            CommandDispatcher = new CommandDispatcher(_communicationTimeout);
            CommandDispatcher.CommandDispatcherError += CommandDispatcherErrorDelegate;
            CommandDispatcher.RawDataReceived += RawDataReceivedDelegate;

            if ( Transport != null)
            {
                CommandDispatcher.Transport = Transport;
            }

            CommandDispatcher.Parser = parser;
            CommandDispatcher.ProtocolLogtype = ProtocolLogtype;
            CommandDispatcher.ProtocolFormat = ProtocolFormat;
            CommandDispatcher.Name = Name;
        }

        protected ProtocolMessage SendDeviceRequest(ProtocolMessage request, int expectedProcessingTime, int retries)
        {
            // Uses the configured CommunicationTimeout, truncated to whole milliseconds, as the
            // per-attempt response wait.
            return SendDeviceRequest(request, expectedProcessingTime, (int)_communicationTimeout.TotalMilliseconds, retries);
        }

        protected ProtocolMessage SendDeviceRequest(ProtocolMessage request, int expectedProcessingTime, int communicationTimeout, int retries)
        {
            return SendDeviceRequest(request, expectedProcessingTime, communicationTimeout, retries, false);
        }

        /// <summary>
        /// Makes retries + 1 attempts; each attempt waits expectedProcessingTime +
        /// communicationTimeout. Success always reports OK to the guard. A TransportException on
        /// the last attempt reports failure only when no raw data arrived recently and reporting is
        /// not suppressed; with dontReportConnectionFailed set, a TimeoutException is thrown
        /// instead. Any other exception reports failure unconditionally after the last attempt.
        /// Earlier failed attempts are retried at once without logging.
        /// </summary>
        protected ProtocolMessage SendDeviceRequest(ProtocolMessage request, int expectedProcessingTime, int communicationTimeout, int retries, bool dontReportConnectionFailed)
        {
            ProtocolMessage response = null;

            if (CommandDispatcher == null)
            {
                throw new DeviceException("Internal error: command dispatcher is not initialized.");
            }

            if (Transport == null)
            {
                throw new DeviceException("Internal error: transport engine are not initialized.");
            }

            // Example: retries = 2 gives retriesCnt = 3, so up to three sends; retries = 0 means a
            // single attempt.
            int retriesCnt = retries + 1;
            while (true)
            {
                try
                {
                    _logger.Debug(string.Format("Sending device request: {2} with communication timeout {0} (type: {1}) ",
                       communicationTimeout, request.GetType().Name, CommandDispatcher.RequestString(request)));
                    // Example: expectedProcessingTime 1000 with communicationTimeout 5000 lets
                    // each attempt wait up to 6000 ms for the response.
                    response = CommandDispatcher.SendRequest(request, expectedProcessingTime + communicationTimeout);

                    ReportConnectionStatusOk();
                    break;
                }
                catch (TransportException ex)
                {
                    retriesCnt--;

                    if (retriesCnt <= 0)
                    {
                        var deviceEx = new DeviceException("Sending device request (type: " + request.GetType().Name + ") " + CommandDispatcher.RequestString(request) + " to device '" + Name + "' failed " + (retries + 1) + " time(s).", ex);

                        _logger.Debug("Difference: " + (Environment.TickCount - _lastDataReceived));
                        // Data still arriving from the device means the transport is alive, so a
                        // failed request alone then does not mark the connection as broken.
                        if (LastDataReceivedTimedOut(expectedProcessingTime) && !dontReportConnectionFailed)
                        {
                            _logger.Debug("Reporting connection timed out");
                            ReportConnectionStatusFailed(deviceEx);
                        }

                        if (!dontReportConnectionFailed)
                            throw deviceEx;

                        // Throws a TimeoutException carrying only the message, so the inner
                        // TransportException is not attached.
                        throw new TimeoutException(deviceEx.Message);
                    }
                }
                catch (Exception ex)
                {
                    retriesCnt--;
                    if (retriesCnt <= 0)
                    {
                        var ex2 = new DeviceException("Internal warning: Unchecked exception in SendDeviceRequest()", ex);
                        ReportConnectionStatusFailed(ex2);
                        throw ex2;
                    }
                }
            }

            return response;
        }

        private bool LastDataReceivedTimedOut( int expectedProcessingTime )
        {
            // Environment.TickCount is in milliseconds. Example: expectedProcessingTime 1000 and
            // the default 5000 ms timeout make this true once more than 6000 ms have passed since
            // the last raw data. The window always uses the configured timeout, not the per-call
            // one. Before any data arrives, _lastDataReceived is 0 and the raw tick count is
            // compared.
            return (Environment.TickCount - _lastDataReceived) > expectedProcessingTime + _communicationTimeout.TotalMilliseconds;
        }

        protected ProtocolMessage SendDeviceRequest(ProtocolMessage request, int expectedProcessingTime)
        {
            // Zero retries: exactly one attempt with the default timeout.
            return SendDeviceRequest(request, expectedProcessingTime, 0);
        }

        protected ProtocolMessage SendDeviceRequest(ProtocolMessage request)
        {
            // Neither processing time nor retries: one attempt bounded only by
            // CommunicationTimeout.
            return SendDeviceRequest(request, 0);
        }
        
        /// <summary>
        /// One-way send with no response and no retry; success reports OK, and every failure is
        /// reported to the guard and rethrown as DeviceException.
        /// </summary>
        protected void SendDeviceMessage(ProtocolMessage msg)
        {
            if (CommandDispatcher == null || Transport == null)
            {
                throw new DeviceException("Internal error: Transport or command dispatcher are not initialized.");
            }

            try
            {
                CommandDispatcher.SendMessage(msg);
                ReportConnectionStatusOk();
            }
            catch (TransportException ex)
            {
                var ex2 = new DeviceException("Sending device message (type: " + msg.GetType().Name + ") " + CommandDispatcher.RequestString(msg) + " to device '" + Name + "' failed.", ex);
                ReportConnectionStatusFailed(ex2);
                throw ex2;
            }
            catch (Exception ex)
            {
                var ex2 = new DeviceException("Internal warning: Unchecked exception in SendDeviceMessage(); " + "message type: " + msg.GetType().Name + ", message: " + CommandDispatcher.RequestString(msg) + ", device: " + Name, ex);
                ReportConnectionStatusFailed(ex2);
                throw ex2;
            }
        }

        private void SetDefaultValues()
        {
            // Reflects over the runtime type, so properties declared by derived classes are
            // included, and every DevicePropertyAttribute with a non-null DefaultString is
            // applied.
            var properties = GetType().GetRuntimeProperties();
            foreach (PropertyInfo propertyInfo in properties)
            {
                IEnumerable<Attribute> customAttributes = propertyInfo.GetCustomAttributes();
                foreach (Attribute customAttribute in customAttributes)
                {
                    if (customAttribute is DevicePropertyAttribute deviceProperty && deviceProperty.DefaultString != null)
                    {
                        SetDefaultValue(propertyInfo, deviceProperty.DefaultString);
                    }
                }
            }
        }

        private void SetDefaultValue(PropertyInfo propertyInfo, string value)
        {
            var propertyType = propertyInfo.PropertyType;
            // An enum type's BaseType is System.Enum, which is how the final branch recognises
            // enum properties.
            Type baseType = propertyType.GetTypeInfo().BaseType;
            if (propertyType == typeof(Byte))
            {
                // Integer types are parsed with the current culture, while double and float below
                // use the invariant culture; a malformed string throws out of the constructor.
                propertyInfo.SetValue(this, byte.Parse(value), null);
            }
            else if (propertyType == typeof(int))
            {
                propertyInfo.SetValue(this, int.Parse(value), null);
            }
            else if (propertyType == typeof(uint))
            {
                propertyInfo.SetValue(this, uint.Parse(value), null);
            }
            else if (propertyType == typeof(short))
            {
                propertyInfo.SetValue(this, short.Parse(value), null);
            }
            else if (propertyType == typeof(ushort))
            {
                propertyInfo.SetValue(this, ushort.Parse(value), null);
            }
            else if (propertyType == typeof(long))
            {
                propertyInfo.SetValue(this, long.Parse(value), null);
            }
            else if (propertyType == typeof(ulong))
            {
                propertyInfo.SetValue(this, ulong.Parse(value), null);
            }
            else if (propertyType == typeof(bool))
            {
                // bool.Parse ignores case, so "True" and "true" both give true.
                propertyInfo.SetValue(this, bool.Parse(value), null);
            }
            else if (propertyType == typeof(string))
            {
                propertyInfo.SetValue(this, value, null);
            }
            else if (propertyType == typeof(double))
            {
                propertyInfo.SetValue(this, double.Parse(value, CultureInfo.InvariantCulture), null);
            }
            else if (propertyType == typeof(float))
            {
                propertyInfo.SetValue(this, float.Parse(value, CultureInfo.InvariantCulture), null);
            }
            else if (propertyType == typeof(SerializableTimeSpan))
            {
                try
                {
                    // A default that SerializableTimeSpan.Parse rejects is silently skipped, and
                    // the property keeps its earlier value.
                    propertyInfo.SetValue(this, SerializableTimeSpan.Parse(value), null);
                }
                catch
                {

                }
            }
            else if (baseType == typeof(Enum))
            {
                // Parsing is case-sensitive because ignoreCase is false, so the default must match
                // the enum member name exactly.
                propertyInfo.SetValue(this, Enum.Parse(propertyType, value, false), null);
            }
            else
            {
                // Any other property type with a DefaultString makes construction of the device
                // fail.
                throw new Exception("Error: propertyType " + propertyType.Name + " is not supported in SetDefaultValue yet");
            }
        }

		public void Reset()
		{
			// Calls ResetImpl directly: unlike the reset in InternalConnect it neither sets
			// _resetDone nor waits TimeToWaitAfterReset, and it does not close the dispatcher.
			AssertConnected();

			if (!IsResettable)
			{
				throw new NotSupportedException("Device '" + _name + "' can not be reset.");
			}

			ResetImpl();
		}

        [XmlIgnore]
        [DeviceProperty(Visibility = DevicePropertyVisibility.Invisible)]
        public virtual ProtocolVersion[] SupportedProtocolVersions
        {
            get { return _supportedProtocolVersions; }
        }

        /// <summary>
        /// Invoked through the guard during connect. Reading Version requires a successful Init.
        /// Precedence is supported, then deprecated, then accepted as unsupported, otherwise
        /// UnsupportedVersionException. Example: SupportedVersions {"2.1"} and DeprecatedVersions
        /// {"2.0"} with version "2.0" logs the deprecation warning. Version "1.0" with
        /// AcceptUnsupportedVersion true and the default "*" is accepted with a warning.
        /// </summary>
        private void AssertVersion()
        {
            string version = Version;

            if (string.IsNullOrEmpty(Version))
                throw new DeviceException("The version of device '" + _name + "' has not been set properly.");

            bool supported = false;
            bool deprecated = false;
            bool unsupportedAccepted = false;
            // An entry matches by exact string equality or by being "*" after trimming; the
            // reported version itself is not trimmed.
            foreach(string supportedVersion in SupportedVersions)
                if (supportedVersion == version || supportedVersion.Trim() == "*")
                {
                    supported = true;
                    break;
                }
            // The deprecated list is searched only when no supported entry matched.
            if(!supported)
            foreach (string deprecatedVersion in DeprecatedVersions)
                if (deprecatedVersion == version || deprecatedVersion.Trim() == "*")
                {
                    deprecated = true;
                    break;
                }

            if (!supported || !deprecated)
            {
                // The acceptance flag only matters when the version was neither supported nor
                // deprecated, because the checks below test it last.
                if (AcceptUnsupportedVersion)
                {
                    if (AcceptedUnsupportedVersion == version || AcceptedUnsupportedVersion.Trim() == "*")
                    {
                        unsupportedAccepted = true;
                    }
                } 
            }

            if (supported)
            {
                _logger.Info("Device '" + _name + "' returned supported Version '" + version + "'.");
            }
            else if (deprecated)
            {
                _logger.Warn("Device '" + _name + "' returned supported Version '" + version + "', but this version "
                    + "has been marked deprecated by the driver and is probably out of date.");
            }
            else if (unsupportedAccepted)
            {
                _logger.Warn("Device '" + _name + "' returned a Version of '" + version + "', which is not supported, but due to configuration accepted.");
            }
            else
            {
                throw new UnsupportedVersionException("The version '" + version + "' of device '" + _name + "' is neither supported nor accepted.");
            }
        }

        protected void SetUnknownVersion()
        {
            // With the default SupportedVersions "*", the version "unknown" still passes
            // AssertVersion.
            SetDeviceVersion("unknown");
        }

        protected void AssertInitialized()
        {
            if (!Initialized)
            {
                throw new DeviceNotInitializedException("Device '" + _name + "' is not initialized.");
            }
        }

        /// <summary>
        /// Checks run in the order initialized, connected, active, so the first unmet condition
        /// decides which exception is thrown.
        /// </summary>
        public void AssertActive()
        {
            AssertInitialized();
            AssertConnected();

            if (!Active)
            {
                throw new DeviceNotActiveException("Device '" + _name + "'  is not active.");
            }
        }

        public void AssertConnected()
        {
            AssertInitialized();

            // Connecting counts as connected here so commands issued during the connect sequence
            // itself are not rejected.
            if (!Connected && !Connecting) // allow command if connection is still ok
            {
                throw new DeviceNotConnectedException("Device '" + _name + "'  is not connected.");
            }
        }

        protected virtual void OnDeviceError(DeviceErrorEventArgs e)
        {

            if (DeviceError != null)
            {
                EventsHelper.SyncEvent(this, DeviceError, e);
            }
        }

        protected virtual void OnDeviceWarning(DeviceWarningEventArgs e)
        {
            if (DeviceWarning != null)
            {
                EventsHelper.SyncEvent(this, DeviceWarning, e);
            }
        }

        protected virtual void OnReadyToConnectChanged(ReadyToConnectChangedEventArgs e)
        {
            if (ReadyToConnectChanged != null)
            {
                EventsHelper.SyncEvent(this, ReadyToConnectChanged, e);
            }
        }

        protected virtual void OnConnectionStatusChanged(ConnectionStatusChangedEventArgs e)
        {
            // Asynchronous subscribers are dispatched first, then synchronous handlers run on the
            // guard's calling thread.
            EventsHelper.AsyncEvent(this, ConnectionStatusChangedAsync, e);

            // Even if a race condition exists here, it should not matter since there is no
            // detaching of the Sync ConnectionStatusChanged at runtime.
            EventsHelper.SyncEvent(this, ConnectionStatusChanged, e);
        }

        protected virtual void OnActivationStatusChanged(ActivationStatusChangedEventArgs e)
        {
            if (ActivationStatusChanged != null)
            {
                EventsHelper.SyncEvent(this, ActivationStatusChanged, e);
            }
        }

        /// <summary>
        /// Subscribed in OpenCommandDispatcher and removed before every intentional close, so only
        /// unexpected closes are reported as failures.
        /// </summary>
        private void commandDispatcher_ConnectionClosed(object sender, EventArgs args)
        {
            ReportConnectionStatusFailed(new DeviceException("Device closed connection unexpectedly."));
        }

        /// <summary>
        /// Deactivates the device when the activation timeout has expired.
        /// </summary>
        private void AutoDeactivate()
        {
            // Runs from the activation timer under the same lock as Activate(timeout), so a
            // concurrent restart cannot lose the timer. Deactivation errors are logged rather than
            // thrown because no caller would receive them.
            lock (_lifecycleLock)
            {
                try
                {
                    Deactivate();
                }
                catch (Exception ex)
                {
                    _logger.Warn("Unexpected error during AutoDeactivate of device.", ex);
                }
                finally
                {
                    // Disposes the timer and drops it, so the next Activate(timeout) creates a new one.
                    _activeTimer.Dispose();

                    _activeTimer = null;
                }
            }
        }

        private void RawDataReceivedDelegate(object sender, RawDataReceivedEventArgs args)
        {
            // Any incoming raw data counts as proof the device is alive, and its tick count is
            // what LastDataReceivedTimedOut compares against.
            _connectionGuard.ReportConnectionStatus(true, null);
            _lastDataReceived = args.TickCount;
        }

        /// <summary>
        /// Teardown order: guard first, so no reconnect or probe touches the device during cleanup;
        /// then the timer, then DisposeImpl, then the dispatcher. Any exception is logged and
        /// swallowed before _disposed is set, so a later Dispose call runs the whole sequence
        /// again.
        /// </summary>
        private void Dispose(bool disposing)
        {
			try
			{
				if (_disposed)
				{
					return;
				}

				if (disposing)
				{
					_logger.Debug("Disposing connection guard...");
					_connectionGuard.Dispose();
					_logger.Debug("Disposing connection guard done.");

					if (_activeTimer != null)
					{
						// Cancels any pending firing before disposal so AutoDeactivate is not
						// scheduled during teardown.
						_activeTimer.Change(Timeout.Infinite, Timeout.Infinite);
						_activeTimer.Dispose();
						_activeTimer = null;
					}

					_logger.Debug("Calling disposeimpl...");
					DisposeImpl();
					_logger.Debug("Disposeimpl done.");

					if (CommandDispatcher != null)
					{
						_logger.Debug("Disposing command dispatcher...");
						CommandDispatcher.Dispose();
						CommandDispatcher = null;
						_logger.Debug("Disposing command dispatcher done.");
					}
					else
					{
						_logger.Debug("CommandDispatcher == null, dispose will not be called");
					}
				}

				Initialized = false;
				_disposed = true;
			}
			catch (Exception ex)
			{
				_logger.Warn("Failed to dispose device.", ex);
			}
		}

        internal void CommandDispatcherErrorDelegate(object sender, CommandDispatcherErrorEventArgs args)
        {
            // Every dispatcher error is turned into a connection failure in the guard, with the
            // dispatcher's cause kept as the inner exception.
            ReportConnectionStatusFailed(new DeviceException("CommandDispatcher failed", args.Cause));
        }

        protected string GetConnectionInfo()
        {
            // Used in log and exception messages, so it falls back to fixed text instead of
            // failing when no transport is set.
            string connectionInfo = "(No connection information available)";

            if (Transport != null)
            {
                connectionInfo = Transport.ConnectionInfo;
            }

            return connectionInfo;
        }

        private void OpenCommandDispatcher()
        {
            try
            {
                // Runs even when no dispatcher exists yet, so the derived transport setup always
                // happens before an open.
                InitTransportImpl();
                if (CommandDispatcher != null)
                {
                    CommandDispatcher.Open();
                    // Subscribed on every successful open; CloseCommandDispatcher and
                    // InternalDisconnect remove it again, so the reset path's open, close, open
                    // sequence ends with one subscription.
                    CommandDispatcher.ConnectionClosed += commandDispatcher_ConnectionClosed;
                }
            }
            catch (TransportException ex)
            {
                // Clean up transport
                try
                {
                    // Removing a handler that was never added is a no-op for C# events, so this is
                    // harmless when Open failed before subscribing.
                    CommandDispatcher.ConnectionClosed -= commandDispatcher_ConnectionClosed;
                    CommandDispatcher.Close();
                }
                catch (Exception)
                { 

                }
                // Only TransportException is converted here; other exceptions from
                // InitTransportImpl or Open propagate unchanged.
                throw new DeviceNotReachableException("Device cannot be reached.", ex);
            }
        }

        private void CloseCommandDispatcher()
        {
            try
            {
                if (CommandDispatcher != null)
                {
                    // Unsubscribes before closing so the intentional close does not trigger
                    // commandDispatcher_ConnectionClosed; all errors are swallowed.
                    CommandDispatcher.ConnectionClosed -= commandDispatcher_ConnectionClosed;
                    CommandDispatcher.Close();
                }
            }
            catch
            { }
        }

        /// <summary>
        /// Starts the device. If StartAsync is set to false (default) this method is blocking until the connection is ready.
        /// </summary>
        public void Start()
        {
            // In manual mode without a pending Connect, Start only announces readiness and
            // returns; a later Connect sets _doConnect and calls Start again.
            if (!AutoConnect && !_doConnect)
            {
                _readyToConnect = true;
                OnReadyToConnectChanged(new ReadyToConnectChangedEventArgs(_readyToConnect));
                return;
            }

            try
            {
                if (StartAsync)
                {
                    InternalConnectAsync();
                }
                else
                {
                    InternalConnect();
                }

                // Reached both after a synchronous connect succeeds and right after an
                // asynchronous one is only scheduled.
                _readyToConnect = false;
                OnReadyToConnectChanged(new ReadyToConnectChangedEventArgs(_readyToConnect));
                _doConnect = false;
            }
            catch (Exception ex)
            {
                // On failure the readiness flag and _doConnect are left as they were; a
                // non-required connection is handed to the guard's reconnect loop.
                if (ConnectRequired)
                    throw new DeviceException("Connect of device failed at " + GetConnectionInfo() + ".", ex);

                _logger.Warn("Failed to connect device at " + GetConnectionInfo() + ". Device is configured that a connection is not required on startup, " +
                             "connection attempts will be made at regular intervals.", ex);

                _connectionGuard.StartReconnect();
            }
        }

        /// <summary>
        /// Call this method to connect the device. This method has to be called even if AutoConnect is set to true (default).
        /// </summary>
        public void Connect()
        {
            // IntPtr.Size is 8 only in a 64-bit process, which a device that requires 32 bit
            // cannot run in.
            if (Requires32Bit && IntPtr.Size == 8)
            {
                _logger.Fatal("You have to start a 32 bit client for this reader!");
                throw new DeviceException("Error");
            }
            if (AutoConnect)
                throw new InvalidOperationException("This method is only available when AutoConnect is false");
            if (_connectionGuard.Connected)
                throw new DeviceException("The device is already connected");

            // Lets Start get past its manual-mode gate; Start clears the flag again once
            // connecting has started.
            _doConnect = true;
            Start();
        }

        /// <summary>
        /// Call this method to disconnect the device. This method is only available when AutoConnect is false.
        /// </summary>
        public void Disconnect()
        {
            // Also allowed while the guard is reconnecting, so a device stuck in retries can still
            // be taken down.
            if (!_connectionGuard.Connected && !_connectionGuard.Reconnecting)
                throw new InvalidOperationException("The device is not connected");
            if (AutoConnect)
                throw new DeviceException("This method is only available when AutoConnect is false");

            try
            {
                if (_connectionGuard.Reconnecting) 
                    _connectionGuard.StopReconnect();

                InternalDisconnectAsync();
            }
            catch(Exception)
            {
                // catch all Exceptions so that we reset the flags
            }
            finally
            {
                // Runs whatever happened above, so the device always returns to the
                // ready-to-connect state and a new Connect call is accepted.
                _readyToConnect = true;
                _doConnect = false;
            }

            OnReadyToConnectChanged(new ReadyToConnectChangedEventArgs(_readyToConnect));
        }

        /// <summary>
        /// Cares about opening / closing the port
        /// </summary>
        /// <param name="open"></param>
        private void CommandDispatcherHandler(bool open)
        {
            // Called by the guard to open or close the transport; without a dispatcher it does
            // nothing in either direction.
            if (open)
            {
                if (CommandDispatcher != null)
                    CommandDispatcher.Open();
            }
            else
            {
                if (CommandDispatcher != null)
                    CommandDispatcher.Close();
            }
        }

        private void ConnectionGuard_ConnectionChanged(object sender, ConnectionStatusChangedEventArgs e)
        {
            OnConnectionStatusChanged(e);

            // Clearing _active bypasses Activate's early return, so ActivateImpl really runs again
            // on the freshly connected device. An ActivatableException from Activate propagates
            // out of this handler to the guard that raised the event.
            if (e.Connected && SetActiveOnConnect)
            {
                _active = false; // deactivate so we know that we have to reactivate
                Activate();
            }
        }

        public object Clone()
        {
            // Needs a public parameterless constructor on the concrete type, which also applies
            // attribute defaults before the values are copied.
            var device = Activator.CreateInstance(GetType());
            var newProperties = device.GetType().GetRuntimeProperties().ToArray();
            var oldProperties = GetType().GetRuntimeProperties().ToArray();
            foreach (PropertyInfo oldProperty in oldProperties)
            {
                IEnumerable<Attribute> customAttributes = oldProperty.GetCustomAttributes();
                // Matches the attribute type exactly, so subclasses of DevicePropertyAttribute are
                // not treated as device properties here.
                Attribute attribute = customAttributes.FirstOrDefault(a => a.GetType() == typeof(DevicePropertyAttribute));
                var deviceProperty = (DevicePropertyAttribute)attribute;
                var typeName = oldProperty.PropertyType.Name;
                if (attribute == null) continue;
                // Copies every property not marked Invisible, Hidden ones included, plus the two
                // antenna types regardless of visibility. Name is Invisible, so the clone keeps
                // "unknown".
                if (deviceProperty.Visibility != DevicePropertyVisibility.Invisible || typeName == "AntennaSourceCollection" || typeName == "AntennaSourceConfiguration[]" )
                {
                    PropertyInfo newProperty = newProperties.FirstOrDefault(f => f.Name == oldProperty.Name);

                    // Values are assigned as-is, so reference-typed values such as the Transport
                    // instance end up shared between original and clone.
                    if (newProperty != null && newProperty.CanWrite && oldProperty.CanRead)
                        newProperty.SetValue(device, oldProperty.GetValue(this));
                }
            }

            return device;
        }

        /// <summary>
        /// The format parameter used if the ToString() method is called on the device.
        /// </summary>
        private const string _nameFormatString = "Type: {0}, Name: '{1}', Version: '{2}', Connection Info: '{3}', State: '{4}'";
    }
}
