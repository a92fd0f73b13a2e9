// Stand-in for a concrete reader driver: it drives SimulatedReaderDevice through the library's own
// CommandDispatcher, TagMemoryHandler and DevicePoller, as a real driver would drive its hardware.
using System;
using Connect.Core.Devices;
using Connect.Core.Devices.RfidDevice;
using Connect.Core.Devices.RfidDevice.ChipSpecific;
using Connect.Core.IO.Protocol;
using Connect.Core.Tag;
using Connect.Tools;

namespace Connect.Devices.Simulated
{
    public class SimulatedReader : AbstractNXPG2iMPlusReader
    {
        private DevicePoller _tagPoller;

        public override bool Requires32Bit
        {
            get { return false; }
        }

        public override bool IsResettable
        {
            get { return true; }
        }

        public override bool CanLock
        {
            get { return true; }
        }

        public override bool CanKill
        {
            get { return true; }
        }

        protected override bool MsbFirst
        {
            get { return true; }
        }

        protected override void InitImpl()
        {
            base.InitImpl();
            CreateCommandDispatcher(new SimulatedLineParser(), Name);
            // Block size 2 (a Gen2 word); at most 4 words a read and 2 a write, so longer
            // transfers are chunked.
            RegisterTagMemoryHandler(ETransponderType.EPC_GEN2, new TagMemoryHandler(
                (tag, start, count) => ReadBank(tag, EpcMemoryBank.User, start, count),
                (tag, start, count, data) => WriteBank(tag, EpcMemoryBank.User, start, count, data),
                ReadBank, WriteBank, 2, 4, 2));
            _tagPoller = new DevicePoller(PollTags, TimeSpan.FromMilliseconds(20)) { Name = Name };
        }

        protected override bool ProbeConnectionStatus()
        {
            try
            {
                Request("PING");
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        protected override void ConnectImpl()
        {
            SetDeviceVersion(Request("VERSION"));
        }

        protected override void DisconnectImpl()
        {
        }

        protected override void ActivateImpl()
        {
            Request("INVENTORY ON");
            _tagPoller.Start();
        }

        protected override void DeactivateImpl()
        {
            _tagPoller.Stop();
            Request("INVENTORY OFF");
            CommandDispatcher.ClearNotificationQueue();
        }

        protected override void ResetImpl()
        {
            Request("RESET");
        }

        protected override void DisposeImpl()
        {
            if (_tagPoller != null)
            {
                _tagPoller.Stop();
                _tagPoller.Dispose();
            }
        }

        protected override void LockImpl(ITag tag, EpcLockSpec lockSpec)
        {
            Request("LOCK " + (int)lockSpec.MemoryBank + " " + (lockSpec.Lock ? 1 : 0) + " " + tag.Identifier + " " + Password());
        }

        protected override void KillImpl(ITag tag, byte[] killPassword)
        {
            Request("KILL " + tag.Identifier + " " + BinTools.GetHexString(killPassword));
        }

        protected override void StoreAccessPasswordImpl(ITag tag, byte[] accessPassword)
        {
            WriteBank((IDataModelTag)tag, EpcMemoryBank.Reserved, 2, 2, accessPassword);
        }

        protected override void StoreKillPasswordImpl(ITag tag, byte[] killPassword)
        {
            WriteBank((IDataModelTag)tag, EpcMemoryBank.Reserved, 0, 2, killPassword);
        }

        private byte[] ReadBank(IDataModelTag tag, EpcMemoryBank bank, int word, int count)
        {
            return BinTools.GetBytesFromHexString(Request("READ " + (int)bank + " " + word + " " + count + " " + tag.Identifier));
        }

        private void WriteBank(IDataModelTag tag, EpcMemoryBank bank, int word, int count, byte[] data)
        {
            var words = new byte[count * 2];
            Array.Copy(data, words, Math.Min(data.Length, words.Length));
            Request("WRITE " + (int)bank + " " + word + " " + tag.Identifier + " " + BinTools.GetHexString(words) + " " + Password());
        }

        private string Password()
        {
            return BinTools.GetHexString(UsedAccessPassword ?? new byte[4]);
        }

        /// <summary>Sends one line and returns the answer after OK; an ERR answer is a failed tag action.</summary>
        private string Request(string line)
        {
            var answer = SimulatedLineParser.Text(SendDeviceRequest(SimulatedLineParser.Line(line)));
            if (answer.StartsWith("ERR"))
                throw new DeviceTagActionException(line.Split(' ')[0] + " failed: " + answer.Substring(3).Trim());
            return answer.Length > 3 ? answer.Substring(3) : string.Empty;
        }

        /// <summary>Turns each reported EPC that is not in the TagList yet into a tag, its fields read.</summary>
        private void PollTags()
        {
            ProtocolMessage notification;
            while (CommandDispatcher != null && (notification = CommandDispatcher.ReceiveNotification(0)) != null)
            {
                var epc = EpcFactoryService.GetInstance().CreateEpc(BinTools.GetBytesFromHexString(SimulatedLineParser.Text(notification).Substring(5)));
                if (TagList.Contains(epc))
                    continue;
                var tag = CreateTagImpl(null, ETransponderType.EPC_GEN2, epc, DataModel);
                // A round that outlives Deactivate must not refill the emptied list.
                if (tag != null && Active)
                    TagSeen(tag);
            }
        }
    }
}
