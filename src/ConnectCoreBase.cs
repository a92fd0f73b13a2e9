/*
 * Boots the core from two strings: StartBase registers log appenders, parses the core XML, checks
 * the license and then builds the services in a fixed order. Settings and the data model service
 * are deserialized from their XML sections. The EPC factory service gets an SGTIN-96 factory, and
 * the device service receives the data model service while it starts its devices. A business
 * license also limits which named devices may be configured. Dispose or DisposeAsync shuts down
 * the device and EPC factory services, so both need StartBase to have completed.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Connect.Core.DataModel;
using Connect.Core.Settings;
using Connect.Core.Tag;
using Connect.Licensing;
using Connect.Licensing.Validation;
using Connect.Tools.Logging;
using Connect.Tools.Serialization;

namespace Connect.Core
{
    public class ConnectCoreBase
    {
        protected ILog _logger = LogManager.GetLogger(typeof(ConnectCoreBase));

        protected XElement _config;
        protected bool _loadModules;

        public DeviceService DeviceService { get; private set; }

        public EpcFactoryService EpcFactoryService { get; private set; }

        public DataModelService DataModelService { get; private set; }

        /// <summary>
        /// Empty rather than null when the config has no Settings element.
        /// </summary>
        public SerializableDictionary<string, Setting> Settings { get; private set; }

        public void StartBase(string coreConfig, string licenseConfig, params ILogAppender[] appender)
        {
            if (appender != null)
            {
                foreach (var logAppender in appender)
                {
                    LogManager.AddLogAppender(logAppender);
                }
            }

            var xmlConfig = XDocument.Parse(coreConfig);
            _config = xmlConfig.Root;
            _loadModules = true;
            var license = License.Load(licenseConfig);
            // The license is checked before any service is created, so a failed check throws
            // LicenseException and leaves every service property null.
            VerifyLicense(license);
            LoadServices(license);
        }

        public void Dispose()
        {
            DisposeInternal();
        }

        public async Task DisposeAsync()
        {
            // Runs the same synchronous shutdown on a thread-pool thread so a caller can await it;
            // its exceptions surface from the awaited task.
            await Task.Run(() =>
            {
                DisposeInternal();
            });
        }

        private void DisposeInternal()
        {
            // Both services are set only by LoadServices, so calling this before StartBase throws
            // NullReferenceException.
            DeviceService.Dispose();
            EpcFactoryService.Dispose();
        }

        public T GetSetting<T>(string settingName)
        {
            if (!Settings.ContainsKey(settingName))
            {
                // A missing key throws a plain Exception, not KeyNotFoundException.
                throw new Exception($"Key: {settingName} not found!");
            }
            return Settings[settingName].GetValue<T>();
        }

        protected void VerifyLicense(License license)
        {
            // Collects the failures from the chained checks against PublicKey.Key; each failure's
            // message and resolution text become one line of the thrown LicenseException.
            var failures = license.Validate().Signature(PublicKey.Key).AssertValidLicense().ToList();
            var builder = new StringBuilder();

            if (failures.Any())
            {
                foreach (var failure in failures)
                {
                    builder.AppendLine($"{failure.Message}, {failure.HowToResolve}");
                }

                throw new LicenseException(builder.ToString());
            }

            if (!failures.Any() && license.Type == LicenseType.Trial)
            {
                // A trial whose expiration equals DateTime.MaxValue in UTC counts as never
                // expiring; any other expiration earlier than the current UTC time is logged and
                // rejected.
                if (license.Expiration != DateTime.MaxValue.ToUniversalTime())
                {
                    if (license.Expiration < DateTime.Now.ToUniversalTime())
                    {
                        _logger.Warn($"Trial License expired at: {license.Expiration}");
                        throw new LicenseException($"Trial License expired at: {license.Expiration}");
                    }
                }
            }
        }

        protected void LoadServices(License lic)
        {
            _logger.Info("Start loading Services!");
            // The data model service has to exist before LoadDeviceService, which hands it to
            // DeviceService.Init.
            LoadSettings();
            LoadDataModelService();
            LoadEpcFactoryService();
            LoadDeviceService(lic);
            _logger.Info("Finished loading Services!");
        }

        private void LoadSettings()
        {
            var root =
                _config.Descendants()
                    .FirstOrDefault(tag => tag.Name == ConnectConsts.SettingsName);

            // Only the first Settings element found at any depth is used; its first child node is
            // turned back into XML text and deserialized as the dictionary.
            Settings = (root != null)
                ? root.FirstNode.ToString().Deserialize<SerializableDictionary<string, Setting>>()
                : new SerializableDictionary<string, Setting>();
        }

        protected void LoadDeviceService(License lic)
        {
            // The service is always created, but it is configured and its devices are started only
            // when a DeviceService element exists.
            DeviceService = new DeviceService(_loadModules);

            var config =
                _config.Descendants()
                    .FirstOrDefault(t => t.Name == ConnectConsts.DeviceServiceName);

            if (config != null)
            {
                DeviceService.Config = config;

                if (lic != null && lic.Type == LicenseType.Business)
                {
                    // Enabled features are those whose value parses as true; bool.Parse throws
                    // FormatException for a value that is neither true nor false.
                    var features = from f in lic.ProductFeatures.GetAll()
                                   where bool.Parse(f.Value)
                                   select f;

                    // Every Device element in the whole config is checked, not only those under
                    // DeviceService.
                    var devicesNodes = from t in _config.Descendants()
                                       where
                                            t.Name == ConnectConsts.DeviceNodeName
                                       select t;

                    foreach (var deviceNode in devicesNodes)
                    {
                        // The name attribute must equal a feature key exactly; a Device element
                        // without one makes First() throw InvalidOperationException. Example: a
                        // device named Reader1 needs an enabled feature keyed Reader1, otherwise
                        // LicenseException is thrown.
                        var featureName = deviceNode.Attributes(ConnectConsts.NameAttribute).First().Value;
                        if (features.Where(kvp => kvp.Key == featureName).Count() == 0)
                            throw new LicenseException($"Feature {featureName} is not supported by this license");
                    }
                }

                DeviceService.Init(DataModelService);
            }
        }

        protected void LoadEpcFactoryService()
        {
            EpcFactoryService = EpcFactoryService.GetInstance();
            // Registers the Sgtin96Factory under the key Sgtin96Epc on the instance that
            // DisposeInternal later disposes.
            EpcFactoryService.AddEpcService("Sgtin96Epc", new Sgtin96Factory());
        }

        protected void LoadDataModelService()
        {
            var dataModelConfig =
                 _config.Descendants()
                    .FirstOrDefault(tag => tag.Name == ConnectConsts.DataModelServiceName);

            // The whole DataModelService element, not just its children, is deserialized into the
            // service; without one an empty service is created.
            DataModelService = (dataModelConfig != null)
                ? dataModelConfig.ToString().Deserialize<DataModelService>()
                : new DataModelService();
        }
    }
}
