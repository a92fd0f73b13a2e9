/*
 * Tests small device-level types and two background-thread helpers. These cover the G2IM
 * configuration word, the NXP and UCode status words, TID decoding against TIDLookup, 64-bit UIDs,
 * antenna power levels and collection lookups, and printer status and responses. DevicePoller and
 * ConnectionGuard are timed with SimulatedSetup.WaitUntil and fixed sleep windows rather than
 * exact counts. PoolThreadTests sits in its own collection with parallel runs disabled, so other
 * tests cannot hold pool threads.
 */
using System;
using System.Linq;
using System.Threading;
using Connect.Core.Devices;
using Connect.Core.Devices.Printer;
using Connect.Core.Devices.RfidDevice;
using Connect.Core.Devices.RfidDevice.ChipSpecific;
using Connect.Core.Tag;
using Xunit;

namespace Connect.Core.Tests
{
    public class DeviceBitsTests
    {
        [Fact]
        public void G2IMConfigWord_enforces_its_block_limits_and_encodes_one_nibble_each()
        {
            // The first count may go up to 5 and the other two up to 10. A sum of 5 + 5 + 1 = 11
            // is refused even though each part is in range, while 2 + 3 + 5 = 10 below is
            // accepted. A password must be absent or exactly 4 bytes.
            Assert.Throws<ArgumentOutOfRangeException>(() => new G2IMConfigWord(6, 0, 0, null));
            Assert.Throws<ArgumentOutOfRangeException>(() => new G2IMConfigWord(0, 11, 0, null));
            Assert.Throws<ArgumentOutOfRangeException>(() => new G2IMConfigWord(0, 0, 11, null));
            Assert.Throws<ArgumentException>(() => new G2IMConfigWord(5, 5, 1, null));
            Assert.Throws<ArgumentException>(() => new G2IMConfigWord(1, 1, 1, new byte[3]));

            var word = new G2IMConfigWord(2, 3, 5, new byte[] { 1, 2, 3, 4 });
            // The false flag reads low byte first, so { 0x35, 0x02 } is the word 0x0235.
            var decoded = new G2IMConfigWord(new byte[] { 0x35, 0x02 }, false);

            // Each count fills one nibble: 2, 3 and 5 give 0x0235.
            Assert.Equal(0x0235, word.ToUShort());
            Assert.Equal((2, 3, 5), (decoded.AddEpcBlocks, decoded.ProtectedMemoryBlocks, decoded.PrivateMemoryBlocks));
            Assert.Equal("AddEpcBlocks: 2, protectedBlocks: 3, privateBlocks: 5, password: 01020304", word.ToString());
        }

        [Fact]
        public void Chip_status_words_keep_their_bits_in_either_byte_order()
        {
            // Read high byte first, these bytes make the word 0x8015.
            var lPlus = new NXPG2iLPlus(new byte[] { 0x80, 0x15 }, true);
            var mPlus = new NXPG2iMPlus(new byte[] { 0x0C, 0x84 }, false);
            var i2c = new UCodeI2C(true);

            Assert.True(lPlus.TamperIndicator && lPlus.PrivacyMode && lPlus.ProtectEPC && lPlus.PSFAlarmBit);
            Assert.False(lPlus.ProtectTID);
            // Writing with false puts the low byte first, swapping the two input bytes.
            Assert.Equal(new byte[] { 0x15, 0x80 }, lPlus.ToBytes(false));
            Assert.True(mPlus.TamperIndicator && mPlus.TransparentMode && mPlus.ProtectUserMemory && mPlus.ProtectEPC);
            Assert.False(mPlus.InvertOutput);
            Assert.Equal(0x840C, mPlus.ToUShort());
            Assert.Equal(new byte[] { 0x84, 0x0C }, mPlus.ToBytes(true));
            // UCodeI2C(true) gives the word 0x0010 in both byte orders, and decoding those bytes
            // at 340 sets EnableInterrupt again.
            Assert.Equal(new byte[] { 0x00, 0x10 }, i2c.ToBytes(true));
            Assert.Equal(new byte[] { 0x10, 0x00 }, i2c.ToBytes(false));
            Assert.True(new UCodeI2C(new byte[] { 0x10, 0x00 }, false).EnableInterrupt);
        }

        [Fact]
        public void TID_decodes_the_chip_model_that_TIDLookup_knows()
        {
            // A 12-byte TID is used. Its first byte, 0xE2, appears decimal as ClassID "226", and
            // the next 24 bits, 0x801105, split into a 12-bit designer 0x801 and a 12-bit model
            // 0x105.
            var tid = new TID(new byte[] { 0xE2, 0x80, 0x11, 0x05, 0xB8, 0x3D, 0, 0, 0, 0, 0, 1 });

            Assert.Equal(0x801105, tid.ManufacturerIDModelID);
            Assert.Equal(0x801, tid.TagMaskDesignerIdentifier);
            Assert.Equal(0x105, tid.TagModelNumber);
            Assert.Equal("226", tid.ClassID);
            Assert.True(tid.XtidHeader.ExtendedHeader);
            Assert.True(tid.XtidHeader.UMlockPermaLockSegment && tid.XtidHeader.BlockWriteBlockEraseSegment && tid.XtidHeader.OptionalCommandSupportSegment);
            Assert.Equal(5u, tid.XtidHeader.Serialization);
            // Single fails unless exactly one known chip has this 24-bit ID.
            var chip = TIDLookup.Instance.ChipCollection.Single(c => c.ChipId == tid.ManufacturerIDModelID);
            Assert.Equal(("Monza 4QT", Manufacturer.Impinj), (chip.Name, chip.Manufacturer));
            // A 4-byte TID starting with 0xE0 is rejected with ArgumentException.
            Assert.Throws<ArgumentException>(() => new TID(new byte[] { 0xE0, 0, 0, 0 }));
        }

        [Fact]
        public void Uid64Identifier_reads_bytes_hex_and_numbers_alike()
        {
            // The first byte is the most significant, so these 8 bytes read as 0xE004000012345678.
            // The hex form needs all 16 digits.
            var fromBytes = new Uid64Identifier(new byte[] { 0xE0, 0x04, 0, 0, 0x12, 0x34, 0x56, 0x78 });
            var fromHex = new Uid64Identifier("E004000012345678");

            Assert.Equal(0xE004000012345678ul, fromBytes.Uid);
            Assert.Equal(fromBytes, fromHex);
            // Equality compares the UID value, so the clone and the byte-built instance are equal.
            Assert.Equal(fromBytes, fromHex.Clone());
            Assert.NotEqual(new Uid64Identifier(1), fromBytes);
            // ToString pads to 16 hex digits.
            Assert.Equal("0000000000000001", new Uid64Identifier(1).ToString());
            Assert.Throws<ArgumentOutOfRangeException>(() => new Uid64Identifier(new byte[7]));
            Assert.Throws<ArgumentException>(() => new Uid64Identifier("E00400"));
        }

        [Fact]
        public void Antenna_power_levels_and_the_antenna_collection_lookups()
        {
            var config = new AntennaSourceConfiguration { Name = "A" };
            // Commas, semicolons and spaces all separate levels. Reading the property back joins
            // the stored shorts with spaces.
            config.AddPowerLevel = "10,20;30 -5";
            Assert.Equal(new short[] { 10, 20, 30, -5 }, config.AntennaPowerRange.AdditionalLevels);
            Assert.Equal("10 20 30 -5", config.AddPowerLevel);
            config.AntennaPowerRange = new PowerRange(0, 1, null);
            // A range built with null extra levels reads back as an empty string.
            Assert.Equal(string.Empty, config.AddPowerLevel);

            var antennas = new AntennaSourceCollection();
            foreach (var (name, id) in new[] { ("B", 4), ("A", 7) })
            {
                antennas.Add(new AntennaSource(new AntennaSourceParameters(null, new AntennaSourceConfiguration { Name = name, InternalId = id },
                    false, false, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1), TimeSpan.Zero, null, null, null, null, null, null, 2, false, 0)));
            }
            // The collection is indexed by name and by InternalId, and an unknown id returns null
            // rather than throwing.
            Assert.Equal(7, antennas["A"].InternalId);
            Assert.Equal("B", antennas[4].Name);
            Assert.Null(antennas[9]);
            // A was added second but is at index 0. B has the lower id, so the order here follows
            // the names.
            Assert.Equal("A", antennas.GetValueByIndex(0).Name);
            Assert.True(antennas.Contains(4) && antennas.Contains("B") && !antennas.Contains("C"));
        }

        [Fact]
        public void PrinterStatus_lists_each_flag_and_the_response_collection_keeps_one_per_key()
        {
            var status = new PrinterStatus(EPrinterStatusCode.TonerEmpty | EPrinterStatusCode.PaperPositionError | EPrinterStatusCode.CoverOpen, "check");

            // Flags are listed in a fixed order, not the order they were combined, and each is
            // followed by a space.
            Assert.StartsWith("Statuscodes: CoverOpen TonerEmpty PaperPositionError ", status.ToString());
            Assert.True(status.Error);
            Assert.True(new PrinterStatus(EPrinterStatusCode.OK).OK);
            Assert.Equal("Statuscodes: OK ", new PrinterStatus(EPrinterStatusCode.OK).ToString());

            var responses = new AbstractPrinterResponseCollection();
            var first = new AbstractPrinterResponse();
            responses.AddResponse(1, first);
            // Adding under an existing key keeps the first response, and removing the absent key 3
            // does not throw.
            responses.AddResponse(1, new AbstractPrinterResponse());
            responses.AddResponse(2, new AbstractPrinterResponse());
            responses.Remove(2);
            responses.Remove(3);
            Assert.Same(first, Assert.Single(responses.PrinterResponses).Value);
        }

        [Fact]
        public void DevicePoller_runs_its_worker_only_while_started_and_never_after_Dispose()
        {
            var runs = 0;
            // Before Start the poller must not run at all, which is why the sleep at 423 expects
            // zero runs.
            var poller = new DevicePoller(() => Interlocked.Increment(ref runs), TimeSpan.FromMilliseconds(10));
            Thread.Sleep(100);
            Assert.Equal(0, runs);

            poller.Start();
            SimulatedSetup.WaitUntil(() => runs >= 3);
            poller.Stop();
            var stopped = runs;
            Thread.Sleep(100);
            // One run already in progress when Stop is called may still finish, so one extra is
            // allowed.
            Assert.InRange(runs, stopped, stopped + 1);

            stopped = runs;
            poller.Dispose();
            // After Dispose, Start has no effect.
            poller.Start();
            Thread.Sleep(100);
            Assert.Equal(stopped, runs);
        }

        [Fact]
        public void ConnectionGuard_connects_through_its_delegates_and_reconnects_after_a_reported_loss()
        {
            var connects = 0;
            var failConnect = true;
            var changes = new System.Collections.Concurrent.ConcurrentQueue<bool>();
            // Only the connect delegate and a status check that always returns true are given. The
            // connect delegate counts every attempt and fails while failConnect is set.
            var guard = new ConnectionGuard(() => { connects++; if (failConnect) throw new InvalidOperationException("down"); },
                null, () => true, null, null, null, null, null, "Guarded", -1, 0);
            guard.ReconnectInterval = TimeSpan.FromMilliseconds(50);
            guard.ConnectionStatusChanged += (s, e) => changes.Enqueue(e.Connected);

            // The delegate's exception is wrapped in a DeviceException and kept as
            // DisconnectedReason.
            Assert.Throws<DeviceException>(() => guard.Connect());
            Assert.False(guard.Connected);
            Assert.Equal("down", guard.DisconnectedReason.InnerException.Message);

            failConnect = false;
            guard.Connect();
            Assert.True(guard.Connected && !guard.Connecting);
            guard.ReportConnectionStatus(false, new DeviceException("lost"));
            SimulatedSetup.WaitUntil(() => changes.Count >= 3);
            SimulatedSetup.WaitUntil(() => guard.Connected && !guard.Reconnecting);

            // The sequence is connected, then lost, then reconnected. The three attempts are the
            // failure, the success and the reconnect.
            Assert.Equal(new[] { true, false, true }, changes.Take(3));
            Assert.Equal(3, connects);

            // The loop that ended above leaves no signal behind, so Suspend waits for the running
            // one to end, or for StopReconnect's full second.
            failConnect = true;
            // Connect now fails, so the reconnect loop started here keeps retrying until Suspend
            // stops it.
            guard.ReportConnectionStatus(false, new DeviceException("lost again"));
            var suspending = System.Diagnostics.Stopwatch.StartNew();
            guard.Suspend();
            // This passes either because the loop has ended or because Suspend waited at least the
            // full second.
            Assert.True(!guard.Reconnecting || suspending.ElapsedMilliseconds >= 1000);
            // A reconnect started while suspended ends at once and is no longer flagged.
            guard.StartReconnect();
            SimulatedSetup.WaitUntil(() => guard.ReconnectThread.IsCompleted);
            Assert.False(guard.Reconnecting);
            guard.Dispose();
            Assert.False(guard.Connected);
        }

        [Fact]
        public void An_antenna_guard_probes_again_after_a_reconnect_and_Dispose_waits_for_a_slow_one()
        {
            var probes = 0;
            var slow = false;
            // Only the fourth delegate, which takes an id, is given. Each call counts as one probe
            // and reports the link as up.
            var guard = new ConnectionGuard(null, null, null, id => { if (slow) Thread.Sleep(1500); Interlocked.Increment(ref probes); return true; },
                null, null, null, null, "Reader", 0, 0);
            guard.ConnectionStatusPollInterval = TimeSpan.FromMilliseconds(50);
            guard.ReconnectInterval = TimeSpan.FromMilliseconds(50);
            guard.Connect();

            guard.ReportConnectionStatus(false, new DeviceException("lost"));
            SimulatedSetup.WaitUntil(() => guard.Connected && !guard.Reconnecting);
            var reconnected = probes;
            // Probes keep rising after the reconnect, which shows status polling resumed at the 50
            // ms interval.
            SimulatedSetup.WaitUntil(() => probes > reconnected + 2);

            // A 30 s poll interval leaves only the reconnect's own probe, and that probe now
            // sleeps 1.5 s.
            guard.ConnectionStatusPollInterval = TimeSpan.FromSeconds(30);
            slow = true;
            guard.ReportConnectionStatus(false, new DeviceException("lost"));
            var loop = guard.ReconnectThread;
            Thread.Sleep(100);
            guard.Dispose();
            // Dispose, called about 100 ms into the slow probe, has waited for the loop to finish
            // without a fault.
            Assert.True(loop.IsCompleted && !loop.IsFaulted);
            Assert.False(guard.Connected);

            // Dispose lets a probe that is still running end before its signal goes.
            var probing = new ManualResetEventSlim();
            var busy = new ConnectionGuard(null, null, null, id => { probing.Set(); Thread.Sleep(300); return true; }, null, null, null, null, "Busy", 0, 0);
            busy.ConnectionStatusPollInterval = TimeSpan.FromMilliseconds(50);
            busy.Connect();
            // Waiting for the event makes sure Dispose is called while a probe is inside its 300
            // ms sleep.
            Assert.True(probing.Wait(5000));
            busy.Dispose();
            // This gives the running probe time to finish after Dispose.
            Thread.Sleep(400);
        }
    }

    /// <summary>Runs alone, so that no other test's work holds the pool threads that the poller's delays need.</summary>
    [CollectionDefinition(nameof(PoolThreadTests), DisableParallelization = true)]
    [Collection(nameof(PoolThreadTests))]
    public class PoolThreadTests
    {
        [Fact]
        public void Stopped_and_disposed_DevicePollers_hold_no_pool_thread_from_a_new_one()
        {
            // More idle pollers than the pool has threads: any that kept a pool thread would starve the new one.
            var idle = Enumerable.Range(0, Math.Max(ThreadPool.ThreadCount, Environment.ProcessorCount) + 4)
                .Select(i => new DevicePoller(() => { }, TimeSpan.FromMilliseconds(10))).ToList();
            // Every second idle poller is disposed; the rest are only constructed.
            idle.Where((p, i) => i % 2 == 0).ToList().ForEach(p => p.Dispose());
            var runs = 0;
            var poller = new DevicePoller(() => Interlocked.Increment(ref runs), TimeSpan.FromMilliseconds(10));

            poller.Start();
            Thread.Sleep(1000);
            poller.Stop();
            poller.Dispose();
            idle.ForEach(p => p.Dispose());

            // At a 10 ms interval, a poller that gets a pool thread easily runs 5 times in a
            // second, so fewer runs means idle or disposed pollers are still holding threads.
            Assert.True(runs >= 5, "The new poller ran its worker " + runs + " times in a second.");
        }
    }
}
