/*
 * Tracks a device's or antenna's connection as a set of state flags and drives connecting,
 * disconnecting, periodic probing and background reconnecting through delegates passed to the
 * constructor. Connect opens the command dispatcher, runs the connect and version-check delegates,
 * marks the state Connected and schedules the poller. Each poll runs ProbeConnectionStatusTimer,
 * which probes through a delegate and passes the result to ReportConnectionStatus. When a loss is
 * reported, the state becomes disconnected, listeners are notified, and StartReconnect runs
 * Reconnect on a task that retries until connected, told to stop or suspended. _lifecycleLock
 * serialises Connect and Disconnect, _objectStateLock guards flag changes, _syncLock covers
 * StartReconnect and the whole reconnect loop, and _reportConnectionLock serialises reports.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using Connect.Tools;
using Connect.Core.Devices.Events;
using Connect.Tools.Logging;

namespace Connect.Core.Devices
{
    public class ConnectionGuard : IDisposable
    {
        /// <summary>
        /// ReconnectSleep waits in slices of this many milliseconds, so it notices a stop request,
        /// a new connection or a changed interval within about one slice.
        /// </summary>
        private const int _reconnectSleepGranularity = 100;
        /// <summary>
        /// Pause in milliseconds between reconnect attempts when _reconnectInterval is below 0, so
        /// retries still do not run back to back.
        /// </summary>
        private const int _reconnectSleepWhenDisabled = 1000;
        /// <summary>
        /// Longest time, in milliseconds, that StopReconnect waits for the reconnect loop to signal
        /// that it has ended.
        /// </summary>
        private const int _reconnectFinishedTimeout = 1000;


        /// <summary>
        /// Flags can combine, for example Connected | Suspended; the Set and Clear methods below
        /// each add or remove specific bits under _objectStateLock.
        /// </summary>
        [Flags]
        public enum State
        {
            None = 0x00,
            Initializing = 0x01,
            Initialized = 0x02,
            Connecting = 0x04,
            Connected = 0x08,
            Disconnecting = 0x10,
            Reconnecting = 0x20,
            Suspended = 0x40,
            Disposing = 0x80,
            Disposed = 0x100
        }

        private ILog _logger = LogManager.GetLogger(typeof(ConnectionGuard));


        /// <summary>
        /// Runs ProbeConnectionStatusTimer on the schedule given to SetConnectionStatusPollerTime;
        /// -1 for due time and period halts it. Connect and the antenna branch of Reconnect each
        /// create a new one.
        /// </summary>
        private SequentialTask _connectionStatusPoller = null;
        /// <summary>
        /// Poll interval in milliseconds. A value below 0 turns SetConnectionStatusPollerTime into
        /// a no-op, which skips both the rescheduling and the halting of the poller.
        /// </summary>
        private int _connectionStatusPollInterval = 5000;
        /// <summary>
        /// Pause between reconnect attempts in milliseconds; a value below 0 makes Reconnect use
        /// _reconnectSleepWhenDisabled instead.
        /// </summary>
        private int _reconnectInterval = 5000;
        /// <summary>
        /// Added to the poll interval only for the first probe after Connect, WakeUp or an antenna
        /// reconnect. For example, an interval of 5000 and a delay of 2000 gives a first probe at
        /// 7000 ms, then one every 5000 ms.
        /// </summary>
        private ushort _firstProbeDelay;


        /// <summary>
        /// Invoked synchronously from OnConnectionChanged, and only when it is non-null.
        /// </summary>
        public EventHandler<ConnectionStatusChangedEventArgs> ConnectionStatusChanged;
        /// <summary>
        /// Passed to EventsHelper.AsyncEvent on every OnConnectionChanged call, before the
        /// synchronous handlers run.
        /// </summary>
        public EventHandler<ConnectionStatusChangedEventArgs> ConnectionStatusChangedAsync;


        /// <summary>
        /// Every call site checks these delegates for null, except where
        /// ProbeConnectionStatusInternal calls the two probe delegates. There, a failure caused by
        /// a null delegate is caught like any other exception and reported as "disconnected".
        /// </summary>
        private Action _connectDelegate;
        private Action _disconnectDelegate;
        private Func<bool> _probeConnectionStatusDelegate;
        private Action _initTransportDelegate;
        private Func<int, bool> _probeAntennaConnectionStatusDelegate;
        /// <summary>
        /// Called with true to open the command dispatcher and with false to close it.
        /// </summary>
        private Action<bool> _commandDispatcherOpenDelegate;
        private Action _deactivateDelegate;
        private Action _checkVersionDelegate;

        private readonly object _lifecycleLock = new object();
        private readonly object _objectStateLock = new object();
        private readonly object _syncLock = new object();

        /// <summary>
        /// Volatile so that the reconnect task sees a StopReconnect request without taking a lock.
        /// </summary>
        private volatile bool _exitReconnectThread = false;
        /// <summary>
        /// Set by Reconnect when its loop ends, reset by StartReconnect and awaited by
        /// StopReconnect. Because it is an AutoResetEvent, a successful wait consumes the signal.
        /// </summary>
        private AutoResetEvent _reconnectFinishedEvent = new AutoResetEvent(false);
        private object _reportConnectionLock = new object();

        /// <summary>
        /// -1 means the whole device. Zero or more is an antenna id, and that choice selects the
        /// probe delegate, the Name text, the log wording and the reconnect path.
        /// </summary>
        private int _internalId = -1;

        /// <summary>
        /// Starts signalled. ProbeConnectionStatusTimer resets it while a probe runs, and Connect
        /// and Dispose wait on it.
        /// </summary>
        private ManualResetEvent _probeConnectionFinished = new ManualResetEvent(true);
        private string _deviceName = "unknown";

        /// <summary>
        /// Only stores its arguments; no poller exists until the first Connect. A null name becomes
        /// "unknown".
        /// </summary>
        public ConnectionGuard(Action connectHandler, Action disconnectHandler,
            Func<bool> probeConnectionStatusHandler,
            Func<int, bool> probeAntennaConnectionStatusHandler, Action initTransportHandler, Action deactivateDelegate, Action<bool> commandDispatcherHandler, Action checkVersionHandler, string name, short internalId, ushort firstProbeDelay)
        {
            ConnectionInfo = "unknown";
            _connectDelegate = connectHandler;
            _disconnectDelegate = disconnectHandler;
            _probeConnectionStatusDelegate = probeConnectionStatusHandler;
            _probeAntennaConnectionStatusDelegate = probeAntennaConnectionStatusHandler;
            _initTransportDelegate = initTransportHandler;
            _commandDispatcherOpenDelegate = commandDispatcherHandler;
            _checkVersionDelegate = checkVersionHandler;
            _deactivateDelegate = deactivateDelegate;
            _deviceName = name ?? "unknown";
            _internalId = internalId;
            _firstProbeDelay = firstProbeDelay;
        }


        /// <summary>
        /// For example, internal id 3 gives "antenna 3". A negative id falls back to DeviceName.
        /// </summary>
        public string Name
        {
            get
            {
                if (_internalId >= 0)
                {
                    return "antenna " + _internalId;
                }
                return DeviceName;
            }
        }

        public string ConnectionInfo { get; set; }

        /// <summary>
        /// The setter names the poller only when it has no name yet. A poller that Connect created
        /// with a non-null device name therefore keeps its old name after a rename.
        /// </summary>
        public string DeviceName
        {
            get { return _deviceName; }
            set {
                _deviceName = value;
                if (_connectionStatusPoller != null)
                {
                    if (_connectionStatusPoller.Name == null)
                    {
                        _connectionStatusPoller.Name = "ConnectionStatusPoller" + _deviceName;
                    }
                }
            }
        }

        /// <summary>
        /// The value is stored in milliseconds via Convert.ToInt32, which rounds and throws
        /// OverflowException beyond the int range. A running poller is rescheduled at once only
        /// while Connected; otherwise the value applies at the next Connect, WakeUp or report.
        /// </summary>
        public TimeSpan ConnectionStatusPollInterval
        {
            get { return new TimeSpan(0, 0, 0, 0, _connectionStatusPollInterval); }
            set {
                _connectionStatusPollInterval = Convert.ToInt32(value.TotalMilliseconds);
                if (Connected)
                {
                    SetConnectionStatusPollerTime((int) value.TotalMilliseconds, (int) value.TotalMilliseconds);
                }
            }
        }

        /// <summary>
        /// ReconnectSleep compares the interval on each slice, so a change also affects a sleep
        /// already in progress.
        /// </summary>
        public TimeSpan ReconnectInterval
        {
            get { return new TimeSpan(0, 0, 0, 0, _reconnectInterval); }
            set { _reconnectInterval = Convert.ToInt32(value.TotalMilliseconds); }
        }

        /// <summary>
        /// Written only by the Set and Clear methods under _objectStateLock; the bool queries below
        /// read it without that lock.
        /// </summary>
        public State ConnectionState { get; private set; }

        /// <summary>
        /// Task from the latest StartReconnect. StopReconnect does nothing while it is null, and
        /// Dispose waits for it and then clears it.
        /// </summary>
        public Task ReconnectThread { get; private set; }

        public void SetInitialized()
        {
            lock (_objectStateLock)
            {
                ConnectionState &= ~State.Initializing;
                ConnectionState |= State.Initialized;
            }
        }

        public void SetConnecting()
        {
            lock (_objectStateLock)
            {
                ConnectionState |= State.Connecting;
            }
        }

        /// <summary>
        /// Clears Connecting, Disconnecting and Reconnecting together, so a successful Connect
        /// inside the reconnect loop also ends the Reconnecting state. Suspended is left as it was.
        /// </summary>
        public void SetConnected()
        {
            lock (_objectStateLock)
            {
                ConnectionState &= ~State.Connecting;
                ConnectionState &= ~(State.Disconnecting);
                ConnectionState &= ~State.Reconnecting;
                ConnectionState |= State.Connected;
            }
        }

        /// <summary>
        /// Clearing Connecting here lets a failed Connect leave no Connecting bit behind.
        /// </summary>
        public void SetDisconnecting()
        {
            lock (_objectStateLock)
            {
                ConnectionState |= State.Disconnecting;
                ConnectionState &= ~State.Connecting;
            }
        }

        public void SetDisconnected()
        {
            lock (_objectStateLock)
            {
                ConnectionState &= ~State.Connected;
                ConnectionState &= ~State.Disconnecting;
            }
        }

        public void SetDisposed()
        {
            lock (_objectStateLock)
            {
                ConnectionState |= State.Disposed;
            }
        }

        public void SetDisposing()
        {
            lock (_objectStateLock)
            {
                ConnectionState |= State.Disposing;
            }
        }

        /// <summary>
        /// Dropping Connected and Disconnecting while adding Reconnecting makes
        /// ReportConnectionStatus ignore further loss reports while the loop runs.
        /// </summary>
        public void SetReconnecting()
        {
            lock (_objectStateLock)
            {
                ConnectionState &= ~State.Connected;
                ConnectionState &= ~State.Disconnecting;
                ConnectionState |= State.Reconnecting;
            }
        }

        public void ClearReconnecting()
        {
            lock (_objectStateLock)
            {
                ConnectionState &= ~State.Reconnecting;
            }
        }

        public void SetSuspended()
        {
            lock (_objectStateLock)
            {
                ConnectionState |= State.Suspended;
            }
        }

        public void ClearSuspended()
        {
            lock (_objectStateLock)
            {
                ConnectionState &= ~State.Suspended;
            }
        }

        public void ClearInitialized()
        {
            lock (_objectStateLock)
            {
                ConnectionState &= ~State.Initialized;
            }
        }

        /// <summary>
        /// Set by a failed Connect, a failed probe or a reported loss, and cleared to null by a
        /// successful probe. Disconnect passes it to listeners.
        /// </summary>
        public DeviceException DisconnectedReason { get; private set; }

        #region state queries

        public bool Connected { get { return (ConnectionState & State.Connected) != 0; } }

        public bool Initialized { get { return (ConnectionState & State.Initialized) != 0; } }

        public bool Disposed { get { return (ConnectionState & State.Disposed) != 0; } }

        public bool Connecting { get { return (ConnectionState & State.Connecting) != 0; } }

        public bool Reconnecting { get { return (ConnectionState & State.Reconnecting) != 0; } }

        public bool Disconnecting { get { return (ConnectionState & State.Disconnecting) != 0; } }

        public bool Suspended { get { return (ConnectionState & State.Suspended) != 0; } }

        #endregion state queries

        /// <summary>
        /// Runs entirely under _lifecycleLock, so it never overlaps Disconnect, including the call
        /// that Reconnect makes just before it.
        /// </summary>
        public void Connect()
        {
            lock (_lifecycleLock)
            {
                _logger.Debug("Trying to connect " + (_internalId < 0 ? "device " + _deviceName : "antenna " + _internalId));
                // A repeated Connect returns before the poller is touched, so the running poller
                // stays the one that Disconnect and Dispose stop.
                if (Connected)
                {
                    _logger.Debug((_internalId < 0 ? "Device "+_deviceName : "Antenna "+_internalId) + " already connected, returning");
                    return;
                }
                // Every other Connect replaces the poller with a new one that is stopped (-1, -1).
                // The old poller is disposed only by Disconnect or Dispose.
                _connectionStatusPoller = new SequentialTask(ProbeConnectionStatusTimer, -1, -1);
                if (_deviceName != null)
                {
                    _connectionStatusPoller.Name = "ConnectionStatusPoller_" + _deviceName;
                }
                // Keeps the new poller halted until the connection is fully set up.
                SetConnectionStatusPollerTime(-1, -1);
                //suspend connection status polling when reconnecting
                const int timeout = 5000;
                if (!_probeConnectionFinished.WaitOne(timeout))//wait for probeConnectionStatus to finish
                {
                    _logger.Debug("Probe connection timed out, closing commandDispatcher");
                    if (_commandDispatcherOpenDelegate != null)
                    {
                        _commandDispatcherOpenDelegate(false);
                    }
                }
                // Any exception from opening the dispatcher or from the connect or version-check
                // delegates reaches the catch below, which undoes the partial setup and rethrows.
                try
                {
                    SetConnecting();
                    try
                    {
                        // Reconnecting is set only on the reconnect path, so a first Connect never
                        // reinitialises the transport. A failure here is only logged and the
                        // connect continues.
                        if (Reconnecting && _initTransportDelegate != null)
                        {
                            _initTransportDelegate();
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Debug("Error calling InitTransportImpl()", ex);
                    }

                    //open command dispatcher
                    try
                    {
                        if (_commandDispatcherOpenDelegate != null)
                        {
                            _commandDispatcherOpenDelegate(true);
                        }
                        _logger.Debug("Command dispatcher opened");
                    }
                    catch (Exception ex)
                    {
                        _logger.Debug("Opening command dispatcher failed", ex);
                        if (_commandDispatcherOpenDelegate != null)
                        {
                            _commandDispatcherOpenDelegate(false);
                        }
                        // This exception is handled by the outer catch below, like any other
                        // failure in this block.
                        throw new DeviceNotReachableException("Device " + _deviceName + " cannot be reached.", ex);
                    }

                    _logger.Debug("Calling the connect delegate");
                    if (_connectDelegate != null)
                    {
                        _connectDelegate();
                    }
                    _logger.Debug("Calling the connect delegate was successful");
                    if (_checkVersionDelegate != null)
                    {
                        _checkVersionDelegate();
                    }

                    // Connected must be set before the poller is scheduled, because
                    // ProbeConnectionStatusTimer returns at once when not Connected.
                    SetConnected();
                    //continue connection status polling
                    SetConnectionStatusPollerTime(_connectionStatusPollInterval + _firstProbeDelay,
                        _connectionStatusPollInterval);
                    // Synchronous handlers run while _lifecycleLock is still held.
                    OnConnectionChanged(Connected);
                }
                catch (Exception ex)
                {
                    // The poller was never scheduled on this path, so it stays halted after the
                    // failure.
                    _logger.Debug("Caught exception", ex);
                    //set non-reconnecting state to permit StartReconnect()
                    SetDisconnecting();
                    try
                    {
                        _logger.Debug("Trying to call the disconnect delegate");
                        if (_disconnectDelegate != null)
                        {
                           _disconnectDelegate();
                        }                        
                        _logger.Debug("Calling the disconnect delegate succeeded");
                    }
                    catch (Exception ex2)
                    {
                        _logger.Debug("Failed to connect to device " + _deviceName + " resulted in invocation of disconnect, which also failed.", ex2);
                    }

                    try
                    {
                        _logger.Debug("Trying to close the command dispatcher");
                        //close command dispatcher
                        if (_commandDispatcherOpenDelegate != null)
                        {
                            _commandDispatcherOpenDelegate(false);
                        }
                    }
                    catch (Exception ex3)
                    {
                        _logger.Debug("Closing the commandDispatcher failed", ex3);
                    }
                    
                    // DisconnectedReason keeps a DeviceException as it is and wraps any other
                    // exception, while the exception thrown to the caller is always a new
                    // DeviceException around the original.
                    if (ex is DeviceException)
                    {
                        DisconnectedReason = ex as DeviceException;
                    }
                    else
                    {
                        DisconnectedReason = new DeviceException("Failed to connect to device " + _deviceName, ex);
                    }

                    SetDisconnected();
                    throw new DeviceException("Failed to connect to device " + _deviceName, ex);
                }
            }
        }

        /// <summary>
        /// Each teardown step has its own try block, so one failing delegate does not stop the
        /// rest, and Disconnect itself does not throw from them.
        /// </summary>
        public void Disconnect()
        {
            lock (_lifecycleLock)
            {
                // Captured before teardown so that the event is raised only when a live connection
                // actually ends; a repeated Disconnect, or one after a failed Connect, stays
                // silent.
                bool connected = Connected;
                SetConnectionStatusPollerTime(-1, -1);
                try
                {
                    if (_deactivateDelegate != null)
                    {
                        _deactivateDelegate();
                    }
                }
                catch (Exception ex)
                {
                    _logger.Debug("Error during deactivating the device.", ex);
                }

                try
                {
                    SetDisconnecting();
                    if (_disconnectDelegate != null)
                    {
                        _disconnectDelegate();
                    }
                }
                catch (Exception ex)
                {
                    _logger.Debug("Unexpected error during disconnect of device.", ex);
                }

                try
                {
                    //close command dispatcher
                    if (_commandDispatcherOpenDelegate != null)
                    {
                        _commandDispatcherOpenDelegate(false);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Debug("Error during closing commandDispatcher.", ex);
                }
                SetDisconnected();

                if (connected)
                {
                    //if a reconnect is started, the via probeConnection actively queried connectionStatus should be transmitted
                    try
                    {
                        // Connected is false at this point, and DisconnectedReason may be null
                        // after a plain disconnect.
                        OnConnectionChanged(Connected, DisconnectedReason);
                    }
                    catch (Exception ex)
                    {
                        _logger.Debug("Exception when calling OnConnectionChanged", ex);
                    }
                }
                try
                {
                    // The poller is disposed but the field keeps the reference until the next
                    // Connect or Dispose replaces or clears it.
                    if (_connectionStatusPoller != null)
                    {
                        _connectionStatusPoller.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    _logger.Debug("Error disposing _connectionStatusPoller", ex);
                }
            }
        }

        /// <summary>
        /// Not under a lock. It stops a running reconnect loop, waiting up to
        /// _reconnectFinishedTimeout, before halting the poller. While Suspended,
        /// ReportConnectionStatus ignores every report and Reconnect exits.
        /// </summary>
        public void Suspend()
        {
            try
            {
                //suspend connection status polling
                if (Reconnecting)
                {
                    StopReconnect();
                }
                SetConnectionStatusPollerTime(-1, -1);
                SetSuspended();
            }
            catch (Exception ex)
            {
                _logger.Debug(DeviceName + ": Suspend(); exception caught: ", ex);
            }
        }

        /// <summary>
        /// Reschedules the poller even when not Connected, in which case each probe returns at
        /// once. WakeUp does not start a reconnect itself.
        /// </summary>
        public void WakeUp()
        {
            //continue connection status polling
            SetConnectionStatusPollerTime(_connectionStatusPollInterval + _firstProbeDelay,
                _connectionStatusPollInterval);
            ClearSuspended();
        }

        /// <summary>
        /// A report is ignored while Suspended. A "lost" report is also ignored while
        /// disconnecting, reconnecting or already disconnected, so one loss leads to only one
        /// reconnect. For example, while Connected a false report logs a warning, stores the
        /// reason, clears Connected, notifies listeners and starts a reconnect.
        /// </summary>
        public void ReportConnectionStatus(bool connectionStatus, DeviceException reason)
        {
            lock (_reportConnectionLock)
            {
                if ((!connectionStatus && Disconnecting)
                || (!connectionStatus && Reconnecting)
                || Suspended
                || (!connectionStatus && !Connected))
                {
                    // The logged reason is the first flag that matches, checked in the order
                    // shown.
                    _logger.Debug("ReportConnectionStatus (" + connectionStatus + ") returns due to " +
                        (Disconnecting ? "Disconnecting" :
                        (Reconnecting ? "Reconnecting" :
                        (Suspended ? "Suspended" :
                        (!Connected ? "!connectionStatus && !Connected" :
                        "should not happen")))));
                    return;
                }

                //continue connection status
                SetConnectionStatusPollerTime(_connectionStatusPollInterval,
                    _connectionStatusPollInterval);
                // A true report only reschedules the poller, with its first due time one full
                // interval from now.
                if (connectionStatus)//connection found again
                {
                    return;
                }

                // A null reason is logged as "unknown" and stored as null.
                string strReason = reason != null ? reason.Message : "unknown";
                _logger.Warn("Connection to " + (_internalId < 0 ? " device " + Name :
                    " antenna " + _internalId + " of device " + _deviceName) + " lost; reason: " + strReason, reason);
                DisconnectedReason = reason;
                SetDisconnected();
                OnConnectionChanged(false);


                // Called while _reportConnectionLock is held. StartReconnect blocks on _syncLock
                // while a reconnect loop is still running.
                StartReconnect();
            }
        }

        public void StartReconnect()
        {
            lock (_syncLock)
            {
                // Reset before the task starts, so an earlier StopReconnect does not end the new
                // loop at once, and a signal left by an earlier loop does not end the next wait.
                _exitReconnectThread = false;
                _reconnectFinishedEvent.Reset();
            
                // The task starts while _syncLock is held, and Reconnect's first step takes that
                // lock, so Reconnecting is always set before the loop checks any state.
                ReconnectThread = Task.Factory.StartNew(Reconnect);
                SetReconnecting();
            }
        }

        /// <summary>
        /// Only sets the exit flag and waits. If the wait times out, the loop is left running until
        /// it next checks _exitReconnectThread.
        /// </summary>
        public void StopReconnect()
        {
            if (ReconnectThread != null)
            {
                _exitReconnectThread = true;
                if (!_reconnectFinishedEvent.WaitOne (_reconnectFinishedTimeout))
                {
                    _logger.Debug("Trying to terminate the reconnect thread gracefully timed out, forcing a termination.");
                }
            }
        }

        /// <summary>
        /// Order matters: stop the reconnect loop, drop the poller, disconnect, then release the
        /// wait handles. Dispose itself does not change the Disposing or Disposed flags.
        /// </summary>
        public void Dispose()
        {
            _logger.Debug("Act state: " + ConnectionState);
            // The task is waited for only when the Reconnecting flag is set.
            if (Reconnecting)
            {
                StopReconnect();
                // A connect attempt may outlast StopReconnect's wait; the loop ends at its next
                // check, before the guard below is torn down.
                ReconnectThread.Wait();
                ReconnectThread = null;
            }

            try
            {
                if (_connectionStatusPoller != null)
                {
                    _connectionStatusPoller.Dispose();
                    _connectionStatusPoller = null;
                }

            }
            catch (Exception ex)
            {
                _logger.Warn("Unexpected error during disposal of device.", ex);
            }
            try
            {
                // The poller is already null here, so Disconnect's poller steps do nothing. It
                // still notifies listeners if the state was Connected.
                Disconnect();
            }
            catch (Exception ex)
            {
                _logger.Warn("Unexpected error during disconnect of device.", ex);
            }
            if (_reconnectFinishedEvent != null)
            {
                try
                {
                    _reconnectFinishedEvent.Dispose();
                }
                catch { }
                _reconnectFinishedEvent = null;
            }

            if (_probeConnectionFinished != null)
            {
                try
                {
                    // A probe that was still running when the poller went sets this event as its
                    // last step, so it is waited for, as in Connect, before the event goes.
                    _probeConnectionFinished.WaitOne(5000);
                    _probeConnectionFinished.Dispose();
                }
                catch { }
                _probeConnectionFinished = null;
            }
        }

        #region event handling

        /// <summary>
        /// Builds a separate argument object for each kind of handler, each reading ConnectionInfo
        /// at that moment. Asynchronous handlers are queued before synchronous ones run.
        /// </summary>
        protected void OnConnectionChanged(bool connected, DeviceException ex)
        {
            EventsHelper.AsyncEvent(this, ConnectionStatusChangedAsync,
                new ConnectionStatusChangedEventArgs(connected, ex, ConnectionInfo));
            if (ConnectionStatusChanged != null)
            {
                EventsHelper.SyncEvent(this, ConnectionStatusChanged,
                    new ConnectionStatusChangedEventArgs(connected, ex, ConnectionInfo));
            }
        }

        #endregion

        #region helpers
        protected void OnConnectionChanged(bool connected)
        {
            OnConnectionChanged(connected, null);
        }

        /// <summary>
        /// Does nothing when no poller exists or the poll interval is negative; otherwise the
        /// values go straight to SequentialTask.Change, where -1, -1 halts it.
        /// </summary>
        private void SetConnectionStatusPollerTime(int dueTime, int period)
        {
            if (_connectionStatusPoller != null && _connectionStatusPollInterval > -1)
            {
                _connectionStatusPoller.Change(dueTime, period);
            }
        }

        // called on each poll
        private void ProbeConnectionStatusTimer()
        {
            // An early return leaves _probeConnectionFinished set, so Connect does not wait on a
            // probe that did nothing.
            if (Suspended || !Connected)
            {
                _logger.Debug("ProbeConnectionStatusTimer returns due to " + (Suspended ? "suspended" : "not connected"));
                return;
            }
            _probeConnectionFinished.Reset();//signal that we're working

            bool connectionStatus = ProbeConnectionStatusInternal();

            // This report can mark the connection lost and start a reconnect before the finished
            // event is set.
            ReportConnectionStatus(connectionStatus, DisconnectedReason);
            _probeConnectionFinished.Set();//signal that we're finished
        }

        /// <summary>
        /// Returns once _reconnectInterval milliseconds have passed since the start, or earlier on
        /// a stop request or a new connection. DateTime ticks are 10,000 per millisecond, so an
        /// interval of 5000 takes about 50 slices. If the interval changes to 2000 after 3000 ms,
        /// the clock restarts, and the sleep ends about 5000 ms after it began.
        /// </summary>
        private void ReconnectSleep()
        {
            long lastPoll = DateTime.Now.Ticks;
            long currentTime = lastPoll;
            int pollInterval = _reconnectInterval;
            //while until pollInterval reached
            while (currentTime - lastPoll < _reconnectInterval * TimeSpan.TicksPerMillisecond
                && !_exitReconnectThread
                && !Connected)
            {
                Task.Delay(_reconnectSleepGranularity).Wait();

                if (_reconnectInterval != pollInterval)
                {
                    _logger.Debug("ReconnectPollinterval (" + _deviceName + ") changed, actual value: " + _reconnectInterval);
                    //continue as if last poll was done synchronously with metric change
                    lastPoll = DateTime.Now.Ticks;
                    pollInterval = _reconnectInterval;
                }

                currentTime = DateTime.Now.Ticks;
            }
        }

        //for AntennaCS just reconnect antenna (not underlying reader!) (internalID >= 0)
        //internalID == -1 to differentiate on AntennaCS trying to connect the whole reader rather than an antenna only
        private void Reconnect()
        {
            // Holds _syncLock for the whole loop, so a StartReconnect from another thread waits
            // until this loop has ended.
            lock (_syncLock)
            {
                // This early return does not set _reconnectFinishedEvent, so a StopReconnect that
                // comes after it waits its full timeout.
                if (Suspended)
                {
                    _logger.Debug("Device is suspended, doing no reconnect");
                    ClearReconnecting();
                    return;
                }

                do
                {
                    try
                    {
                        //call disconnect to lose all transport sockets / ports and release all resources and start fresh
                        Disconnect();
                        //reconnect
                        if (_internalId < 0)
                        {
                            _logger.Debug(_deviceName + ": calling connectImpl() with internal id " + _internalId);
                            // A failed Connect throws, and the catch below logs it and lets the
                            // loop sleep and retry.
                            Connect();
                        }
                        else
                        {
                            _logger.Debug("Calling probeAntennaConnectionStatusImpl with internal id " + _internalId);
                            if (_probeAntennaConnectionStatusDelegate != null)
                            {
                                // The antenna path calls neither the connect nor the dispatcher
                                // delegate. It only probes the antenna and then sets up the state
                                // and poller itself.
                                if (!_probeAntennaConnectionStatusDelegate(_internalId))
                                {
                                    throw new DeviceException("Couldn't connect to antenna " + _internalId + " of device " + _deviceName);
                                }
                                SetConnected();
                                // Disconnect above disposed the poller, so a new one probes the
                                // antenna from now on.
                                _connectionStatusPoller = new SequentialTask(ProbeConnectionStatusTimer, -1, -1);
                                SetConnectionStatusPollerTime(_connectionStatusPollInterval + _firstProbeDelay, _connectionStatusPollInterval);
                                OnConnectionChanged(Connected);
                                _logger.Info("Reconnect to antenna " + _internalId + " of device " + _deviceName + " succeeded.");
                            }
                            else
                            {
                                throw new DeviceException("ProbeAntennaConnectionStatus delegate is null");
                            }
                        }
                        // The device path leaves without sleeping. After an antenna success,
                        // ReconnectSleep returns at once because Connected is true, and the loop
                        // condition then ends the loop.
                        if (Connected && _internalId < 0) //logging for device level only;
                        {
                            _logger.Info("Reconnect to " + _deviceName + " succeeded.");
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failures only change the log wording; the loop always goes on to the
                        // sleep.
                        if (_internalId >= 0)
                        {
                            _logger.Info("Still not able to connect to " + Name + " of device " + _deviceName + ".", ex);
                        }
                        else
                        {
                            _logger.Info("Still not able to connect to " + Name + ".", ex);
                        }
                    }
                    //sleep reconnect poll interval
                    //this wait has to be done in a uninterruptable fashion as we might get here via Device.Configuration Set...
                    if (_reconnectInterval > -1)
                    {
                        // Any exception from the sleep is logged and the loop continues.
                        try
                        {
                            ReconnectSleep();
                        }
                        catch (Exception ex)
                        {
                            _logger.Debug("Exception during ReconnectSleep(2): ", ex);
                        }
                    }
                    else
                    {
                        // This fixed pause ignores the exit flag, so stopping can take up to its
                        // full length.
                        Task.Delay(_reconnectSleepWhenDisabled).Wait();
                    }
                }
                while (!Connected && !_exitReconnectThread && !Suspended);
                // Reached after success, a stop request or suspension; the event lets a waiting
                // StopReconnect return.
                ClearReconnecting();
                _reconnectFinishedEvent.Set();
            }
        }

        /// <summary>
        /// A true result clears DisconnectedReason. A DeviceException is stored as the reason and
        /// any other exception is wrapped. A plain false result from the delegate leaves the
        /// earlier reason unchanged.
        /// </summary>
        internal bool ProbeConnectionStatusInternal()
        {
            try
            {
                bool connectionStatus = _internalId < 0
                ? _probeConnectionStatusDelegate()
                : _probeAntennaConnectionStatusDelegate(_internalId);
                if (connectionStatus)
                {
                    DisconnectedReason = null;
                }
                return connectionStatus;
            }
            catch (DeviceException ex)
            {
                _logger.Debug("Still disconnected. " + ex.Message, ex);
                DisconnectedReason = ex;
                return false;
            }
            catch (Exception ex)
            {
                _logger.Debug("Still disconnected. ", ex);
                DisconnectedReason = new DeviceException("Monitored connectable object still disconnected.", ex);
                return false;
            }

        }
        #endregion
    }
}
