// Stand-in for the reader hardware: a small TCP server on the address and port its caller gives,
// holding Gen2 tags with Reserved, EPC, TID and User memory and answering a line protocol
// (see SimulatedLineParser). Reads return what is stored, writes change it, locks and kills act.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Connect.Devices.Simulated
{
    public class SimulatedReaderDevice : IDisposable
    {
        public const string Version = "SIM-1.0";

        private readonly IPAddress _address;
        private readonly List<SimulatedTag> _tags = new List<SimulatedTag>();
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private TcpListener _listener;

        public SimulatedReaderDevice(string address, int port)
        {
            _address = IPAddress.Parse(address);
            Port = port;
        }

        /// <summary>The bound port once started (port 0 picks a free one).</summary>
        public int Port { get; private set; }

        /// <summary>Puts a tag with the given EPC (hex) into the field; user memory starts with userHex.</summary>
        public void AddTag(string epcHex, string userHex = null)
        {
            lock (_tags)
            {
                _tags.Add(new SimulatedTag(Convert.FromHexString(epcHex), _tags.Count, userHex == null ? new byte[0] : Convert.FromHexString(userHex)));
            }
        }

        public void Start()
        {
            _listener = new TcpListener(_address, Port);
            _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            var listener = _listener;
            new Thread(() => Accept(listener)) { IsBackground = true, Name = "SimulatedReaderDevice" }.Start();
        }

        /// <summary>Stops listening and drops every connection.</summary>
        public void Stop()
        {
            _listener?.Stop();
            lock (_clients)
            {
                _clients.ForEach(c => c.Close());
                _clients.Clear();
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private void Accept(TcpListener listener)
        {
            try
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    lock (_clients)
                    {
                        _clients.Add(client);
                    }
                    new Thread(() => Serve(client)) { IsBackground = true, Name = "SimulatedReaderDevice client" }.Start();
                }
            }
            catch (SocketException)
            {
                // The listener was stopped.
            }
        }

        private void Serve(TcpClient client)
        {
            var inventory = false;
            var writeLock = new object();
            var stream = client.GetStream();
            Action<string> send = line =>
            {
                var bytes = Encoding.ASCII.GetBytes(line + "\n");
                lock (writeLock)
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
            };
            // While the inventory is on, every tag in the field is reported again and again.
            var reporter = new Thread(() =>
            {
                try
                {
                    while (client.Connected)
                    {
                        if (inventory)
                        {
                            foreach (var tag in InField())
                                send("!TAG " + Convert.ToHexString(tag.Epc));
                        }
                        Thread.Sleep(50);
                    }
                }
                catch (Exception)
                {
                    // The connection is gone.
                }
            }) { IsBackground = true };
            reporter.Start();
            try
            {
                var reader = new StreamReader(stream, Encoding.ASCII);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var words = line.Split(' ');
                    if (words[0] == "INVENTORY")
                    {
                        inventory = words[1] == "ON";
                        send("OK");
                    }
                    else if (words[0] == "RESET")
                    {
                        inventory = false;
                        send("OK");
                    }
                    else
                    {
                        send(Answer(words));
                    }
                }
            }
            catch (Exception)
            {
                // The connection is gone.
            }
            finally
            {
                client.Close();
            }
        }

        private SimulatedTag[] InField()
        {
            lock (_tags)
            {
                return _tags.Where(t => !t.Killed).ToArray();
            }
        }

        private string Answer(string[] words)
        {
            try
            {
                switch (words[0])
                {
                    case "VERSION":
                        return "OK " + Version;
                    case "PING":
                        return "OK";
                    case "READ": // READ bank word count epc
                        return "OK " + Convert.ToHexString(Find(words[4]).Read(int.Parse(words[1]), int.Parse(words[2]), int.Parse(words[3])));
                    case "WRITE": // WRITE bank word epc data password
                        Find(words[3]).Write(int.Parse(words[1]), int.Parse(words[2]), Bytes(words[4]), Bytes(words[5]));
                        return "OK";
                    case "LOCK": // LOCK bank lock epc password
                        Find(words[3]).Lock(int.Parse(words[1]), words[2] == "1", Bytes(words[4]));
                        return "OK";
                    case "KILL": // KILL epc password
                        Find(words[1]).Kill(Bytes(words[2]));
                        return "OK";
                    default:
                        return "ERR unknown command " + words[0];
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is FormatException || ex is IndexOutOfRangeException || ex is ArgumentException)
            {
                return "ERR " + ex.Message;
            }
        }

        private static byte[] Bytes(string hex)
        {
            return Convert.FromHexString(hex);
        }

        private SimulatedTag Find(string epcHex)
        {
            var epc = Bytes(epcHex);
            var tag = InField().FirstOrDefault(t => t.Epc.SequenceEqual(epc));
            if (tag == null)
                throw new InvalidOperationException("no tag " + epcHex + " in the field");
            return tag;
        }

        /// <summary>
        /// A Gen2 tag: bank 0 Reserved (kill password words 0-1, access password words 2-3), bank 1
        /// EPC (CRC, PC, EPC), bank 2 TID, bank 3 User.
        /// </summary>
        private class SimulatedTag
        {
            private readonly byte[][] _banks;
            private readonly bool[] _locked = new bool[4];

            public SimulatedTag(byte[] epc, int serial, byte[] user)
            {
                var epcBank = new byte[96];
                // Word 0 holds the StoredCRC, and it stays zero here, whereas a Gen2 tag keeps a
                // CRC-16 there. The top five bits of the PC word hold the EPC length in words, as
                // on a tag: a 12-byte EPC gives 6 words, and 6 << 3 = 0x30.
                epcBank[2] = (byte)(epc.Length / 2 << 3);
                epc.CopyTo(epcBank, 4);
                var tid = new byte[] { 0xE2, 0x80, 0x11, 0x05, 0x20, 0x00, 0, 0, 0, 0, 0, 0 };
                BitConverter.GetBytes(serial + 1).Reverse().ToArray().CopyTo(tid, 8);
                var userBank = new byte[128];
                user.CopyTo(userBank, 0);
                _banks = new[] { new byte[8], epcBank, tid, userBank };
            }

            public bool Killed { get; private set; }

            public byte[] Epc
            {
                get { return _banks[1].Skip(4).Take((_banks[1][2] >> 3) * 2).ToArray(); }
            }

            public byte[] Read(int bank, int word, int count)
            {
                // A count of 0 reads nothing here, whereas a Gen2 Read with WordCount 0 returns
                // the bank from the word pointer to its end.
                return _banks[bank].Skip(word * 2).Take(Range(bank, word, count) * 2).ToArray();
            }

            public void Write(int bank, int word, byte[] data, byte[] password)
            {
                if (_locked[bank] && !password.SequenceEqual(AccessPassword))
                    throw new InvalidOperationException("bank " + bank + " is locked");
                Range(bank, word, data.Length / 2);
                data.CopyTo(_banks[bank], word * 2);
            }

            public void Lock(int bank, bool locked, byte[] password)
            {
                if (!password.SequenceEqual(AccessPassword))
                    throw new InvalidOperationException("wrong access password");
                _locked[bank] = locked;
            }

            public void Kill(byte[] password)
            {
                var killPassword = _banks[0].Take(4).ToArray();
                if (killPassword.All(b => b == 0) || !password.SequenceEqual(killPassword))
                    throw new InvalidOperationException("wrong kill password");
                Killed = true;
            }

            private byte[] AccessPassword
            {
                get { return _banks[0].Skip(4).Take(4).ToArray(); }
            }

            private int Range(int bank, int word, int count)
            {
                if (word < 0 || count < 0 || (word + count) * 2 > _banks[bank].Length)
                    throw new InvalidOperationException("words " + word + ".." + (word + count) + " lie outside bank " + bank);
                return count;
            }
        }
    }
}
