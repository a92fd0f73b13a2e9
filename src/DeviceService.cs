/*
 * Turns Device elements of the configuration into device objects and runs them. Each Device
 * element names an implementation type, which is resolved from types already available, from an
 * assembly loaded by naming convention or from a passed assembly list. The device is then
 * deserialized from the child element named after that type, with an optional transport taken from
 * a separately loaded transport assembly. Each resulting DeviceInfo is started on its own task,
 * which calls Init and then Start, and a background waiter raises DeviceServiceFinished once all
 * tasks have completed. Dispose disposes every device first and then waits a bounded time for each
 * task.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Linq;
using Connect.Core.Devices;
using Connect.Core.Devices.RfidDevice;
using Connect.Core.IO.Transport;
using Connect.Core.DataModel;
using Connect.Tools.Logging;
using Connect.Tools.Serialization;
using System.Linq;

namespace Connect.Core
{
    public class DeviceService : AbstractService
    {
        private ILog _logger = LogManager.GetLogger(typeof(DeviceService));
        private bool _disposed;
        /// <summary>
        /// Assemblies loaded by TryLoadAssemblyByConvention, keyed by the full type name that
        /// caused the load rather than by the assembly name.
        /// </summary>
        private Dictionary<string, Assembly> _deviceAssemblies;
        /// <summary>
        /// Stays null when Connect.Core.Windows cannot be loaded; then any device with a Transport
        /// element fails with a DeviceException.
        /// </summary>
        private Assembly _transportAssembly;
        /// <summary>
        /// The list last passed to LoadDeviceInfos; Init passes null, which makes FindType skip
        /// this source.
        /// </summary>
        private List<Assembly> _loadedDeviceAssemblies;

        /// <summary>
        /// One task per started DeviceInfo; WaitForTasks polls these tasks and Dispose waits on
        /// them.
        /// </summary>
        private List<Task> _deviceTasks = new List<Task>();

        /// <summary>
        /// Milliseconds that Dispose waits for each device task; a task still running after that is
        /// left running.
        /// </summary>
        private readonly int deviceStopWaitTime = 5000;

        public DeviceService(bool initModules)
        {
            DeviceInfos = new Dictionary<string, DeviceInfo>();
            Devices = new Dictionary<string, IDevice>();

            _deviceAssemblies = new Dictionary<string, Assembly>();
            //Connect.Core.Windows is added dynamically once it is installed
            TryResolveTransportAssembly();
        }

        public event Action DeviceServiceFinished;

        public Dictionary<string, DeviceInfo> DeviceInfos { get; set; }

        public Dictionary<string, IDevice> Devices { get; private set; }

        /// <summary>
        /// Builds a new dictionary on every access, keeping only the AbstractRfidDevice instances,
        /// keyed by device name.
        /// </summary>
        public Dictionary<string, AbstractRfidDevice> RfidDevices => Devices
            .Where(device => device.Value is AbstractRfidDevice)
            .ToDictionary(device => device.Key, device => device.Value as AbstractRfidDevice);

        public IDevice GetDevice(string name)
        {
            // An unknown name throws KeyNotFoundException.
            return Devices[name];
        }

        /// <summary>
        /// Each Devices element loads its devices and attaches data models; then all registered
        /// devices are started at once, so one waiter raises DeviceServiceFinished.
        /// </summary>
        public void Init(DataModelService dataModelService)
        {
            // Descendants covers every depth; after each Devices element, data models are attached
            // again to all devices loaded so far.
            foreach (var devicesNode in Config.Descendants())
            {
                if (devicesNode.Name != ConnectConsts.DevicesNodeName)
                    continue;
                // A device name repeated in any Devices element throws ArgumentException, which is
                // not caught and stops Init before StartDevices.
                LoadDeviceInfos(devicesNode, null);
                LoadDeviceDatamodels(dataModelService);
            }
            StartDevices();
            if (Devices.Count == 0)
            {
                _logger.Warn("No devices are registered.");
            }
        }

        public void StartDevices()
        {
            foreach (var deviceInfo in DeviceInfos.Values)
            {
                try
                {
                    // StartNew only schedules the work, so exceptions from Init or Start end up in
                    // the faulted task rather than in this catch; they surface when Dispose waits.
                    var task = Task.Factory.StartNew(() =>
                    {
                        WorkerStart(deviceInfo);
                    });
                    _deviceTasks.Add(task);
                }
                catch (Exception e)
                {
                    _logger.Warn($"Error starting task: {deviceInfo}!", e);
                }
            }
            // The waiter runs on its own task, so Init returns without waiting for the devices.
            Task.Factory.StartNew(() =>
            {
                WaitForTasks();
            });
        }

        private void WaitForTasks()
        {
            var finished = false;
            while (!finished)
            {
                finished = true;
                foreach (var task in _deviceTasks)
                {
                    // IsCompleted is also true for faulted and canceled tasks, so a failed device
                    // does not hold up the event.
                    if (!task.IsCompleted)
                        finished = false;
                }
                // The 100 ms delay also follows the final pass. Example: with no device tasks the
                // first pass finds nothing pending, and the event fires after about 100 ms.
                Task.Delay(100).Wait();
            }

            // The event is raised on the waiter's pool thread; with no subscribers nothing is
            // called.
            if (DeviceServiceFinished != null)
            {
                DeviceServiceFinished();
            }
        }

        public void Dispose()
        {
            if (_disposed)
                return;

            // Devices are disposed before the waits, so a device whose Start blocks until disposal
            // can return and let its task end.
            foreach (var deviceInfo in DeviceInfos.Values)
            {
                _logger.Info($"Start Disposing Device: {deviceInfo.Name}");
                deviceInfo.Dispose();
                _logger.Info($"End Disposing Device: {deviceInfo.Name}");
            }

            foreach (var deviceTask in this._deviceTasks)
            {
                try
                {
                    // Wait with a timeout returns false instead of throwing when time runs out, so
                    // each task costs at most 5000 ms; three hung tasks add up to about 15
                    // seconds.
                    deviceTask.Wait(deviceStopWaitTime);
                }
                catch (AggregateException e)
                {
                    // A device whose Init or Start threw is logged; the other tasks are still waited.
                    _logger.Warn("Device task failed.", e);
                }
            }
            _disposed = true;
            _logger.Info("Finished disposing DeviceService");
        }

        public void LoadDeviceInfos(XElement config, List<Assembly> deviceAssemblies)
        {
            // FindType reads this list for every device below, and it replaces whatever an earlier
            // call set.
            _loadedDeviceAssemblies = deviceAssemblies;
            foreach (var device in config.Descendants())
            {
                try
                {
                    // Device elements at any depth under config are loaded in document order.
                    if (device.Name != ConnectConsts.DeviceNodeName)
                        continue;
                    var deviceInfo = LoadDeviceInfo(device);
                    _logger.Info($"Load Device: {deviceInfo.Name}");
                    DeviceInfos.Add(deviceInfo.Name, deviceInfo);
                }
                catch (DeviceException e)
                {
                    // Only a DeviceException is wrapped; it ends the loop, and devices loaded
                    // earlier stay registered in both dictionaries.
                    throw new Exception("Failed to add Device to Device Service.", e);
                }
            }
        }

        private void LoadDeviceDatamodels(DataModelService dataModelService)
        {
            foreach (var kvp in DeviceInfos)
            {
                // Only AbstractDoTReader devices with a non-empty StartupDataModel are handled;
                // each gets the first model whose Name matches exactly.
                var device = kvp.Value.Device as AbstractDoTReader;
                if (device != null && !string.IsNullOrEmpty(device.StartupDataModel))
                {
                    var dm = dataModelService.DataModels.
                        FirstOrDefault(dataModel => dataModel.Name == device.StartupDataModel);
                    if (dm != null)
                    {
                        device.DataModel = dm;
                    }
                    else
                    {
                        // A missing model only logs a warning, and the device keeps the DataModel
                        // it already had.
                        _logger.Warn(
                            $"StartupDatamodel: {device.StartupDataModel} defined for Device: {device.Name} but not found in configured Datamodels!");
                    }
                }
            }
        }

        private void WorkerStart(DeviceInfo deviceInfo)
        {
            if (deviceInfo != null)
                _logger.Info($"Starting Task: {deviceInfo.Name}");
            if (deviceInfo == null)
                throw new Exception("Device config is null!");
            // Init runs before Start on the same task; each is guarded by a DeviceInfo flag, so a
            // repeated call does nothing.
            deviceInfo.Init();
            deviceInfo.Start();
        }

        private DeviceInfo LoadDeviceInfo(XElement xmlConfig)
        {
            var nameAttr = xmlConfig.Attribute(ConnectConsts.NameAttribute);
            if (nameAttr == null)
            {
                throw new DeviceException("Attribute 'name' missing in server config");
            }
            var name = nameAttr.Value;

            // parse info out of xml
            var typeNode =
                xmlConfig.Descendants()
                      .FirstOrDefault(tag => tag.Name == ConnectConsts.TypeNodeName);
            if (typeNode == null)
                throw new DeviceException("type node is null!");

            //Implementationtype of device
            var deviceClass = FindType(typeNode.Value);
            if (deviceClass == null)
            {
                // A second lookup follows the convention load, and only if it also fails is the
                // device rejected.
                TryLoadAssemblyByConvention(typeNode.Value);
                deviceClass = FindType(typeNode.Value);
                if (deviceClass == null)
                {
                    throw new DeviceException($"Needed DeviceType: '{typeNode.Value}' not found in given dlls!");
                }
            }

            _logger.Info("Creating Device '" + name + "' based on Implementation '" + deviceClass.FullName + "'");
            // The settings live in the descendant named after the class's short Name; for a type
            // A.B.MyReader that is a MyReader element, whose XML is deserialized as that class.
            var deviceConfigNode =
                xmlConfig.Descendants()
                      .FirstOrDefault(tag => tag.Name == deviceClass.Name);
            var deviceConfig = deviceConfigNode?.ToString() ?? throw new DeviceException($"Config node '{deviceClass.Name}' missing for device '{name}'!");
            IDevice device = SerializationHelper.Deserialize<IDevice>(deviceClass, deviceConfig);
            // The name attribute overrides any Name the deserialized settings held.
            device.Name = name;

            var transportNode =
                xmlConfig.Descendants()
                      .FirstOrDefault(tag => tag.Name == ConnectConsts.TransportNodeName);

            if (transportNode != null)
            {
                var transportTypeNode =
                    transportNode.Descendants()
                          .FirstOrDefault(tag => tag.Name == ConnectConsts.TypeNodeName);

                if (transportTypeNode == null)
                    throw new DeviceException("Type node of Transport Configuration is null!");

                // Transport types are looked up only in Connect.Core.Windows, by the full name in
                // the transport's Type element.
                var transportType = _transportAssembly?.GetType(transportTypeNode.Value);

                if (transportType == null)
                    throw new DeviceException("Type of Transport Configuration is null!");

                // Same convention as for devices: the element named after the transport type's
                // short Name holds its settings.
                var transportConfig =
                    transportNode.Descendants()
                          .FirstOrDefault(tag => tag.Name == transportType.Name);

                var transport = SerializationHelper.Deserialize<ITransport>(transportType,
                    transportConfig.ToString());
                device.Transport = transport;
            }


            // create device info
            var deviceInfo = new DeviceInfo { Name = name, Type = deviceClass, Device = device };
            // Devices gets the entry here and DeviceInfos gets it from the caller, so a name
            // already registered throws ArgumentException before DeviceInfos changes.
            Devices.Add(name, device);
            return deviceInfo;
        }

        /// <summary>
        /// Guards one device's Init and Start with a lock, Dispose with a lock of its own, and
        /// flags so each runs at most once. Equality and hash use only Name.
        /// </summary>
        public class DeviceInfo
        {
            ILog _logger = LogManager.GetLogger(typeof(DeviceInfo));
            private object _lock = new object();
            // Dispose has its own lock, so it can end a device whose Start blocks until disposal.
            private object _disposeLock = new object();

            public string Name { get; set; }

            public IDevice Device { get; set; }

            public Type Type { get; set; }

            internal bool Initialized { get; private set; }

            internal bool Started { get; private set; }

            internal bool Disposed { get; private set; }

            public override bool Equals(object obj)
            {
                var info = obj as DeviceInfo;
                if (info == null)
                    return false;

                // Two DeviceInfo objects with the same Name are equal, whatever devices they hold.
                return Name.Equals(info.Name);
            }

            public override int GetHashCode()
            {
                return Name.GetHashCode();
            }

            public void Start()
            {
                lock (_lock)
                {
                    if (Started) return;
                    // The flag is set before Device.Start runs, so a Start that throws is not
                    // retried by a later call.
                    Started = true;
                    DateTime begin = DateTime.Now;
                    // Start the device
                    Device.Start();
                    TimeSpan timespan = DateTime.Now - begin;
                    _logger.Debug("Execution of Start for Device (Name: '" + Name + "') took " + timespan.TotalMilliseconds + "ms.");
                }
            }

            public void Init()
            {
                lock (_lock)
                {
                    if (Initialized) return;
                    // Init and Start share one lock, so a Start on another thread waits until Init
                    // returns.
                    Initialized = true;
                    DateTime begin = DateTime.Now;
                    // Initialize the device
                    Device.Init();
                    TimeSpan timespan = DateTime.Now - begin;
                    _logger.Debug("Execution of Init for Device (Name: '" + Name + "') took " + timespan.TotalMilliseconds + "ms.");
                }
            }

            public void Dispose()
            {
                lock (_disposeLock)
                {
                    if (Disposed) return;
                    Disposed = true;
                    DateTime begin = DateTime.Now;

                    // disconnect
                    try
                    {                        
                        Device.Dispose();
                    }
                    catch (Exception ex)
                    {
                        // Only the message is logged and the exception is swallowed, so the
                        // service's Dispose goes on with the next device.
                        _logger.Warn("Error disposing device " + Name + "; the error message is " + ex.Message);
                    }

                    TimeSpan timespan = DateTime.Now - begin;
                    _logger.Debug("Execution of Dispose for Device (Name: '" + Name + "') took " + timespan.TotalMilliseconds + "ms.");
                }
            }
        }

        /// <summary>
        /// Tries assembly names from the full type name down to shorter dotted prefixes. Example:
        /// for A.B.C it tries A.B.C and then A.B, and it stops without trying A because the
        /// remaining name has no dot.
        /// </summary>
        private void TryLoadAssemblyByConvention(String typeName)
        {
            String typeNameSpace = typeName;
            //while the check contains a .
            do
            {
                Assembly assembly = null;
                try
                {
                    // Assembly.Load throws when no assembly has that name; the catch logs it,
                    // assembly stays null and the next shorter name is tried.
                    assembly = Assembly.Load(new AssemblyName() { Name = typeNameSpace });
                    //added the assembly to the deviceAssemblies if it was loaded successful
                    if (!_deviceAssemblies.ContainsKey(typeName))
                    {
                        // The assembly is cached under the full type name even when the type
                        // itself is defined elsewhere; FindType then searches only this assembly
                        // for that name.
                        _deviceAssemblies.Add(typeName, assembly);
                        break;
                    }
                }
                catch (Exception e)
                {
                    _logger.Warn("TryLoadAssemblyByConvention", e);
                }
                if (assembly == null)
                {
                    if (typeNameSpace.Contains("."))
                    {
                        typeNameSpace = typeNameSpace.Substring(0, typeNameSpace.LastIndexOf(".", StringComparison.Ordinal));
                    }
                }

            } while (typeNameSpace.Contains("."));
        }

        private void TryResolveTransportAssembly()
        {
            try
            {
                AssemblyName assemblyName = new AssemblyName();
                assemblyName.Name = "Connect.Core.Windows";
                _transportAssembly = Assembly.Load(assemblyName);
            }
            catch (Exception e)
            {
                // Failure is only logged, so later transport lookups see a null assembly.
                _logger.Warn("Unable to load Connect core for this OS!", e);
            }
        }

        private Type FindType(String fullName)
        {
            // For a name that is not assembly-qualified, Type.GetType looks only in the calling
            // assembly and the core library.
            Type implType = Type.GetType(fullName);
            if (implType == null && _deviceAssemblies.ContainsKey(fullName))
                implType = _deviceAssemblies[fullName].GetType(fullName);
            if (implType == null && _loadedDeviceAssemblies != null)
            {
                // The first assembly in list order that defines the type is used; null is returned
                // when none does.
                foreach (var assembly in _loadedDeviceAssemblies)
                {
                    implType = assembly.GetType(fullName);
                    if (implType != null)
                        break;
                }
            }
            return implType;
        }        
    }
}
