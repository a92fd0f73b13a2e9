/*
 * Integration tests that drive a SimulatedReader over TCP against a SimulatedReaderDevice on
 * loopback. SimulatedSetup seeds the device with two tags and starts it. It then builds a TestCore
 * from a configuration naming one reader on the device's port, queues every tag-list change and,
 * by default, waits until the reader is connected. Seen activates the reader and waits until a
 * given EPC has been reported. The tests cover device service startup and disposal, configuration
 * errors, inventory, storing fields, memory access, lock and kill, NXP configuration words, losing
 * and regaining the connection, and manual connect. BlockingDevice and LsbFirstReader are small
 * devices that some tests load by type name.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Serialization;
using System.Xml.Linq;
using Connect.Core.DataModel;
using Connect.Core.Devices;
using Connect.Core.Devices.Events;
using Connect.Core.Devices.RfidDevice;
using Connect.Core.Devices.RfidDevice.ChipSpecific;
using Connect.Core.IO.Transport;
using Connect.Core.Tag;
using Connect.Core.Windows;
using Connect.Devices.Simulated;
using Xunit;

namespace Connect.Core.Tests
{
    /// <summary>A SimulatedReaderDevice on 127.0.0.1 and a core whose config names one SimulatedReader on it.</summary>
    public sealed class SimulatedSetup : IDisposable
    {
        /// <summary>
        /// Epc1 is reported with an Sgtin96 identifier and Epc2 with UnknownEpc, as the Activate
        /// test checks.
        /// </summary>
        public const string Epc1 = "3074257BF7194E4000001A85";
        public const string Epc2 = "E2801105200074C9D4B10A1F";

        /// <summary>
        /// The device is created with port 0; the setup and tests read the port it ends up with
        /// from Device.Port.
        /// </summary>
        public readonly SimulatedReaderDevice Device = new SimulatedReaderDevice("127.0.0.1", 0);
        /// <summary>
        /// These are filled by the TagListChanged handler and polled by the test thread through
        /// WaitUntil, so they are concurrent queues.
        /// </summary>
        public readonly ConcurrentQueue<ITag> Added = new ConcurrentQueue<ITag>();
        public readonly ConcurrentQueue<ITag> Removed = new ConcurrentQueue<ITag>();
        public TestCore Core;
        public SimulatedReader Reader;

        public SimulatedSetup(bool autoConnect = true)
        {
            // Epc1 gets user memory 01 02 41 42 43, which the Pallet model reads as Lot 0x0102 and
            // Code "ABC"; Epc2 gets no user data.
            Device.AddTag(Epc1, "0102414243");
            Device.AddTag(Epc2);
            Device.Start();
            // The configuration needs Device.Port, so the device must be started first.
            Core = new TestCore(Config(Device.Port, autoConnect));
            Reader = (SimulatedReader)Core.DeviceService.GetDevice("Reader1");
            Reader.TagListChanged += (s, e) =>
            {
                Array.ForEach(e.AddedTags, Added.Enqueue);
                Array.ForEach(e.RemovedTags, Removed.Enqueue);
            };
            // With autoConnect false the constructor returns at once and leaves connecting to the
            // test.
            if (autoConnect)
                WaitUntil(() => Reader.Initialized && Reader.Connected);
        }

        public static string Config(int port, bool autoConnect)
        {
            // Starts from CoreStartTests.Config and adds a DeviceService with a single reader
            // named Reader1.
            var config = XDocument.Parse(CoreStartTests.Config);
            // The 200 ms poll and reconnect intervals keep the reconnect tests short. AutoConnect
            // is lowercased because bool.ToString gives "True" or "False".
            config.Root.Add(XElement.Parse($@"<DeviceService><Devices>
  <Device name=""Reader1"">
    <Type>Connect.Devices.Simulated.SimulatedReader</Type>
    <SimulatedReader>
      <SetActiveOnConnect>false</SetActiveOnConnect>
      <ConnectionStatusPollInterval>200</ConnectionStatusPollInterval>
      <ReconnectInterval>200</ReconnectInterval>
      <AutoConnect>{autoConnect.ToString().ToLowerInvariant()}</AutoConnect>
      <StartupDataModel>Pallet</StartupDataModel>
    </SimulatedReader>
    <Transport>
      <Type>Connect.Core.Windows.TcpTransport</Type>
      <TcpTransport><Address>127.0.0.1</Address><Port>{port}</Port></TcpTransport>
    </Transport>
  </Device>
</Devices></DeviceService>"));
            return config.ToString();
        }

        /// <summary>
        /// Polls every 20 ms and fails the assertion once the limit passes (10 s by default), so a
        /// stuck condition fails the test instead of hanging it.
        /// </summary>
        public static void WaitUntil(Func<bool> condition, int milliseconds = 10000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < milliseconds, "Timed out waiting.");
                Thread.Sleep(20);
            }
        }

        /// <summary>Activates the reader and returns the tag with the given EPC once it is reported.</summary>
        public IDataModelTag Seen(string epc)
        {
            // Activates only if the reader is inactive, so calling Seen twice does not activate it
            // again.
            if (!Reader.Active)
                Reader.Activate();
            WaitUntil(() => Added.Any(t => t.Identifier.ToString() == epc));
            // Takes the last match because the same EPC is added again after each Deactivate and
            // Activate, and the newest tag holds the freshly read fields.
            return (IDataModelTag)Added.Last(t => t.Identifier.ToString() == epc);
        }

        public void Dispose()
        {
            Core.DeviceService.Dispose();
            Device.Dispose();
        }
    }

    /// <summary>A device whose Init fails when asked to and whose Start blocks until it is disposed.</summary>
    public class BlockingDevice : IDevice
    {
        /// <summary>
        /// Static so the test can wait for Start on an instance that the device service creates
        /// from configuration.
        /// </summary>
        public static readonly ManualResetEventSlim Starting = new ManualResetEventSlim();
        private readonly ManualResetEventSlim _disposed = new ManualResetEventSlim();
        public string Name { get; set; }
        public bool FailInit { get; set; }
        [XmlIgnore] public ITransport Transport { get; set; }
        public bool Active => false;
        public event EventHandler<ActivationStatusChangedEventArgs> ActivationStatusChanged { add { } remove { } }
        public void Activate() { }
        public void Activate(int timeout) { }
        public void Deactivate() { }
        public void Init() { if (FailInit) throw new DeviceException("Init failed."); }
        /// <summary>
        /// Start blocks its caller until Dispose sets _disposed, so only disposal lets it return.
        /// </summary>
        public void Start() { Starting.Set(); _disposed.Wait(); }
        public void Dispose() { _disposed.Set(); }
    }

    public class LsbFirstReader : SimulatedReader
    {
        protected override bool MsbFirst => false;
    }

    public class SimulatedReaderTests
    {
        [Fact]
        public void DeviceService_with_two_Devices_elements_finishes_once_and_disposes_a_blocked_and_a_failed_device()
        {
            // Each call gives a separate Devices element, so the service configuration holds two
            // of them.
            Func<string, string, string> device = (name, failInit) => $@"<Devices><Device name=""{name}"">
  <Type>Connect.Core.Tests.BlockingDevice, Connect.Core.Tests</Type>
  <BlockingDevice><FailInit>{failInit}</FailInit></BlockingDevice>
</Device></Devices>";
            var service = new DeviceService(true) { Config = XElement.Parse("<DeviceService>" + device("Failing", "true") + device("Blocking", "false") + "</DeviceService>") };
            var finished = 0;
            service.DeviceServiceFinished += () => Interlocked.Increment(ref finished);

            service.Init(new DataModelService());
            // Blocking reaches Start even though Failing's Init throws.
            Assert.True(BlockingDevice.Starting.Wait(5000));
            // Dispose runs on its own thread so that a hang shows up as a failed Join rather than
            // stalling the test.
            var disposing = new Thread(service.Dispose);
            disposing.Start();
            Assert.True(disposing.Join(5000));

            SimulatedSetup.WaitUntil(() => finished >= 1);
            // The extra pause gives a second DeviceServiceFinished time to arrive before the count
            // is checked.
            Thread.Sleep(300);
            Assert.Equal(1, finished);
        }

        [Fact]
        public void DeviceService_creates_starts_and_connects_the_configured_reader()
        {
            using (var setup = new SimulatedSetup())
            {
                var finished = new ManualResetEventSlim();
                setup.Core.DeviceService.DeviceServiceFinished += finished.Set;
                var reader = setup.Reader;

                Assert.True(finished.Wait(5000));
                Assert.Equal(SimulatedReaderDevice.Version, reader.Version);
                Assert.Same(reader, setup.Core.DeviceService.RfidDevices["Reader1"]);
                Assert.Equal("Pallet", reader.DataModel.Name);
                Assert.Equal(setup.Device.Port, Assert.IsType<TcpTransport>(reader.Transport).Port);
                // The DeviceProperty defaults "5s" and "10000" went through SerializableTimeSpan.
                Assert.Equal(TimeSpan.FromSeconds(5), (TimeSpan)reader.CommunicationTimeout);
                Assert.Equal(TimeSpan.FromSeconds(10), (TimeSpan)reader.TimeToWaitAfterReset);
                // The 200 comes from ConnectionStatusPollInterval in the configuration and is read
                // as milliseconds.
                Assert.Equal(TimeSpan.FromMilliseconds(200), (TimeSpan)reader.ConnectionStatusPollInterval);
            }
        }

        [Fact]
        public void LoadDeviceInfos_refuses_a_device_without_name_of_unknown_type_or_twice()
        {
            using (var setup = new SimulatedSetup())
            {
                var service = setup.Core.DeviceService;
                Func<string, XElement> devices = device => XElement.Parse("<Devices>" + device + "</Devices>");

                // A missing name and an unknown type come out as a plain Exception wrapping the
                // cause. A second Reader1 throws ArgumentException directly, because the setup has
                // already registered that name.
                var noName = Assert.Throws<Exception>(() => service.LoadDeviceInfos(devices("<Device><Type>Connect.Devices.Simulated.SimulatedReader</Type></Device>"), null));
                Assert.IsType<DeviceException>(noName.InnerException);
                var unknown = Assert.Throws<Exception>(() => service.LoadDeviceInfos(devices("<Device name=\"R2\"><Type>Connect.Devices.Simulated.NoSuchReader</Type></Device>"), null));
                Assert.Contains("NoSuchReader", unknown.InnerException.Message);
                Assert.Throws<ArgumentException>(() => service.LoadDeviceInfos(devices("<Device name=\"Reader1\"><Type>Connect.Devices.Simulated.SimulatedReader</Type><SimulatedReader /></Device>"), null));
            }
        }

        [Fact]
        public void Activate_reports_each_tag_once_with_its_fields_and_Deactivate_reports_them_removed()
        {
            using (var setup = new SimulatedSetup())
            {
                var tag = setup.Seen(SimulatedSetup.Epc1);
                setup.Seen(SimulatedSetup.Epc2);
                // The pause lets any duplicate reports arrive, so the exact count of two shows
                // each tag was added only once.
                Thread.Sleep(300);

                Assert.Equal(2, setup.Added.Count);
                Assert.IsType<Sgtin96>(tag.Identifier);
                Assert.IsType<UnknownEpc>(setup.Added.Last().Identifier);
                // The first two user bytes 01 02 give Lot = 0x0102 = 258.
                Assert.Equal(0x0102, Convert.ToInt32(tag.Fields["Lot"].Value));
                Assert.Equal("ABC", tag.Fields["Code"].Value);

                setup.Reader.Deactivate();
                // Both removals are reported before Deactivate returns, because the counts are
                // checked with no wait.
                Assert.Equal(2, setup.Removed.Count);
                Assert.Equal(0, setup.Reader.TagList.Count);

                // With a timeout of 1500 the tags are reported again (four adds in all), and the
                // reader then becomes inactive by itself.
                setup.Reader.Activate(1500);
                SimulatedSetup.WaitUntil(() => setup.Added.Count >= 4);
                SimulatedSetup.WaitUntil(() => !setup.Reader.Active, 5000);
            }
        }

        [Fact]
        public void Store_writes_changed_fields_and_memory_reads_and_writes_reach_the_tag()
        {
            using (var setup = new SimulatedSetup())
            {
                var reader = setup.Reader;
                var tag = setup.Seen(SimulatedSetup.Epc1);

                // 777 is 0x0309, and Store writes only Lot, so the first two words read 03 09
                // followed by the unchanged 'A' 'B'.
                tag.Fields["Lot"].Value = "777";
                reader.Store(tag);
                // Start and count are in 16-bit words, so two words return four bytes.
                Assert.Equal(new byte[] { 0x03, 0x09, (byte)'A', (byte)'B' }, reader.ReadMemory(tag, EpcMemoryBank.User, 0, 2));

                // Three words from word 8 take all six bytes.
                reader.WriteMemory(tag, EpcMemoryBank.User, 8, 3, new byte[] { 1, 2, 3, 4, 5, 6 });
                Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6 }, reader.ReadMemory(tag, EpcMemoryBank.User, 8, 3));
                // The 12 EPC bytes fill six words of the EPC bank starting at word 2.
                Assert.Equal(Convert.FromHexString(SimulatedSetup.Epc1), reader.ReadMemory(tag, EpcMemoryBank.EPC, 2, 6));

                reader.Deactivate();
                // After re-activation the tag is read anew, so Lot shows the stored 777 and is not
                // marked dirty.
                var loaded = setup.Seen(SimulatedSetup.Epc1);
                Assert.Equal(777, Convert.ToInt32(loaded.Fields["Lot"].Value));
                Assert.False(loaded.Fields["Lot"].Dirty);
            }
        }

        [Fact]
        public void Lock_kill_and_passwords_act_on_the_tag_and_report_success_and_failure()
        {
            using (var setup = new SimulatedSetup())
            {
                var reader = setup.Reader;
                var tag = setup.Seen(SimulatedSetup.Epc2);
                var succeeded = 0;
                var failed = 0;
                reader.KillSucceeded += (s, e) => succeeded++;
                reader.LockSucceeded += (s, e) => succeeded++;
                reader.StoreAccessPasswordSucceeded += (s, e) => succeeded++;
                reader.StoreKillPasswordSucceeded += (s, e) => succeeded++;
                reader.KillFailed += (s, e) => failed++;
                reader.LockFailed += (s, e) => failed++;
                var access = new byte[] { 0xAA, 0xBB, 0xCC, 0xDD };
                var kill = new byte[] { 0x11, 0x22, 0x33, 0x44 };
                var lockUser = new EpcLockSpec { MemoryBank = EpcMemoryBank.User, Lock = true };

                reader.StoreAccessPassword(tag, access);
                reader.StoreKillPassword(tag, kill);
                // Without UsedAccessPassword set, Lock throws and raises LockFailed (first
                // failure).
                Assert.Throws<DeviceException>(() => reader.Lock(tag, lockUser));
                reader.UsedAccessPassword = access;
                reader.Lock(tag, lockUser);
                // WriteMemory raises none of the counted events; here it only has to not throw
                // after the lock.
                reader.WriteMemory(tag, EpcMemoryBank.User, 0, 1, new byte[] { 9, 9 });
                Assert.Throws<DeviceException>(() => reader.Kill(tag, new byte[] { 1, 2, 3, 4 }));
                // Successes are the two password stores and the second Lock; failures are the
                // first Lock and the Kill with the wrong password.
                Assert.Equal(3, succeeded);
                Assert.Equal(2, failed);

                reader.Kill(tag, kill);
                Assert.Equal(4, succeeded);

                reader.Deactivate();
                // Kill on an inactive reader wraps DeviceNotActiveException in a DeviceException
                // and still raises KillFailed, giving the third failure.
                var inactive = Assert.Throws<DeviceException>(() => reader.Kill(tag, kill));
                Assert.IsType<DeviceNotActiveException>(inactive.InnerException);
                Assert.Equal(3, failed);
            }
        }

        [Fact]
        public void NXP_memory_config_and_status_words_round_trip_through_the_reader()
        {
            using (var setup = new SimulatedSetup())
            {
                var reader = setup.Reader;
                var tag = setup.Seen(SimulatedSetup.Epc1);

                // The arguments 1 and 2 come back as the protected and private block counts, and
                // the password is found at PasswordOffset in the EPC bank.
                reader.NXPStoreMemoryConfig(tag, 0, 1, 2, new byte[] { 1, 2, 3, 4 });
                var config = reader.NXPGetMemoryConfig(tag);
                reader.NXPSetStatus(tag, new NXPG2iLPlus(false, false, false, true, true, false, true, false));

                Assert.Equal(1, config.ProtectedMemoryBlocks);
                Assert.Equal(2, config.PrivateMemoryBlocks);
                Assert.Equal(new byte[] { 1, 2, 3, 4 }, reader.ReadMemory(tag, EpcMemoryBank.EPC, reader.PasswordOffset, 2));
                Assert.Equal(new NXPG2iLPlus(false, false, false, true, true, false, true, false).ToUShort(), reader.NXPGetStatus(tag).ToUShort());

                // A reader whose words are LSB first reads the status back the way it wrote it.
                var lsb = new TestCore(SimulatedSetup.Config(setup.Device.Port, true)
                    .Replace("Connect.Devices.Simulated.SimulatedReader", typeof(LsbFirstReader).AssemblyQualifiedName).Replace("SimulatedReader>", "LsbFirstReader>"));
                // Changing both the type name and its element name loads a second reader of type
                // LsbFirstReader against the same device and tag.
                var lsbReader = (LsbFirstReader)lsb.DeviceService.GetDevice("Reader1");
                SimulatedSetup.WaitUntil(() => lsbReader.Initialized && lsbReader.Connected);
                // The status round-trips only if this reader reads words in the same byte order it
                // used to write them.
                lsbReader.NXPSetStatus(tag, new NXPG2iLPlus(true, false, false, false, false, false, false, false));
                Assert.Equal(new NXPG2iLPlus(true, false, false, false, false, false, false, false).ToUShort(), lsbReader.NXPGetStatus(tag).ToUShort());
                lsb.DeviceService.Dispose();
            }
        }

        [Fact]
        public void A_required_connection_that_fails_on_an_async_start_is_reported_as_DeviceError()
        {
            // Binding to port 0 and stopping at once gives a port with nothing listening on it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var devices = XDocument.Parse(SimulatedSetup.Config(closedPort, true)).Descendants("Devices").Single();
            // With ConnectRequired, the failed connect is reported through DeviceError.
            devices.Descendants("SimulatedReader").Single().Add(new XElement("ConnectRequired", "true"));
            var service = new DeviceService(true);
            // LoadDeviceInfos and StartDevices are called directly, without a TestCore or Init.
            service.LoadDeviceInfos(devices, null);
            var errors = new ConcurrentQueue<Exception>();
            ((SimulatedReader)service.GetDevice("Reader1")).DeviceError += (s, e) => errors.Enqueue(e.Exception);

            service.StartDevices();

            // Exactly one error is expected even though the reconnect interval is short.
            SimulatedSetup.WaitUntil(() => errors.Count == 1);
            Assert.StartsWith("Connect of device failed", Assert.IsType<DeviceException>(errors.Single()).Message);
            service.Dispose();
        }

        [Fact]
        public void A_fresh_reader_reads_and_writes_NXP_user_memory_with_a_config_that_another_reader_stored()
        {
            using (var setup = new SimulatedSetup())
            {
                // A second core on the same device plays the other reader that stores the
                // configuration.
                var other = new TestCore(SimulatedSetup.Config(setup.Device.Port, true));
                var otherReader = (SimulatedReader)other.DeviceService.GetDevice("Reader1");
                SimulatedSetup.WaitUntil(() => otherReader.Initialized && otherReader.Connected);
                var tag = setup.Seen(SimulatedSetup.Epc1);
                var password = new byte[] { 1, 2, 3, 4 };
                // Stores a configuration with 2 and 0 and 0 and this password; the other core is
                // then disposed so that only the setup's reader remains.
                otherReader.NXPStoreMemoryConfig(tag, 2, 0, 0, password);
                other.DeviceService.Dispose();

                var config = setup.Reader.NXPGetMemoryConfig(tag);
                // The password is assigned to the configuration read back from the tag before the
                // user-memory calls use it.
                config.Password = password;
                setup.Reader.NXPWriteUserMemory(tag, 4, new byte[] { 7, 8, 9, 10 }, config);

                Assert.Equal(new byte[] { 7, 8, 9, 10 }, setup.Reader.NXPReadUserMemory(tag, 4, 2, config));
                // User words 32 and 33 hold the stored password bytes.
                Assert.Equal(password, setup.Reader.ReadMemory(tag, EpcMemoryBank.User, 32, 2));
            }
        }

        [Fact]
        public void The_connection_guard_reports_a_lost_reader_and_reconnects_when_it_is_back()
        {
            using (var setup = new SimulatedSetup())
            {
                var lost = new ManualResetEventSlim();
                setup.Reader.ConnectionStatusChanged += (s, e) => { if (!e.Connected) lost.Set(); };

                // Stopping the device drops the link, and the 200 ms status poll raises
                // ConnectionStatusChanged with Connected false.
                setup.Device.Stop();
                Assert.True(lost.Wait(5000));
                Assert.False(setup.Reader.Connected);

                // The reader reconnects on its own once the device listens again, within the 200
                // ms reconnect interval.
                setup.Device.Start();
                SimulatedSetup.WaitUntil(() => setup.Reader.Connected);
            }
        }

        [Fact]
        public void Without_AutoConnect_Start_only_reports_ready_and_Connect_and_Disconnect_work()
        {
            using (var setup = new SimulatedSetup(autoConnect: false))
            {
                var reader = setup.Reader;
                // Without AutoConnect the reader only becomes ready to connect.
                SimulatedSetup.WaitUntil(() => reader.ReadyToConnect);
                Assert.False(reader.Connected);

                reader.Connect();
                SimulatedSetup.WaitUntil(() => reader.Connected);
                // Connecting again while already connected throws.
                Assert.Throws<DeviceException>(() => reader.Connect());

                reader.Disconnect();
                SimulatedSetup.WaitUntil(() => !reader.Connected);
                Assert.True(reader.ReadyToConnect);
            }
        }

        [Fact]
        public void DeviceService_Dispose_disconnects_the_reader()
        {
            using (var setup = new SimulatedSetup())
            {
                setup.Core.DeviceService.Dispose();

                Assert.False(setup.Reader.Connected);
                // After the service is disposed the reader is no longer initialized, so Activate
                // throws DeviceNotInitializedException.
                Assert.Throws<DeviceNotInitializedException>(() => setup.Reader.Activate());
            }
        }
    }
}
