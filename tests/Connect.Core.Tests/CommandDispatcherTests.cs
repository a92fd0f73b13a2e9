using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Connect.Core.IO.Protocol;
using Connect.Core.IO.Transport;
using Connect.Core.Windows;
using Xunit;

namespace Connect.Core.Tests
{
    /// <summary>Lines ending in '\n'; a line starting with '!' is a notification.</summary>
    public class LineParser : IMessageParser
    {
        public DelimiterResult FindMessage(byte[] buffer, int length)
        {
            var end = Array.IndexOf(buffer, (byte)'\n', 0, length);
            return end < 0 ? new DelimiterResult(false) : new DelimiterResult(true, 0, end + 1);
        }

        public ProtocolMessage Parse(byte[] frame)
        {
            return new ProtocolMessage(frame.Take(frame.Length - 1).ToArray());
        }

        public bool IsNotification(ProtocolMessage message)
        {
            return message.Data.Length > 0 && message.Data[0] == '!';
        }

        public byte[] Serialize(ProtocolMessage message)
        {
            return message.Data.Concat(new[] { (byte)'\n' }).ToArray();
        }

        public static ProtocolMessage Line(string text)
        {
            return new ProtocolMessage(Encoding.ASCII.GetBytes(text));
        }
    }

    public class CommandDispatcherTests : IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly CommandDispatcher _dispatcher = new CommandDispatcher(TimeSpan.FromSeconds(2));
        private TcpClient _peer;
        private StreamReader _reader;
        private StreamWriter _writer;

        public CommandDispatcherTests()
        {
            _listener.Start();
            _dispatcher.Parser = new LineParser();
            _dispatcher.ProtocolFormat = EProtocolFormat.ASCII;
            _dispatcher.Transport = new TcpTransport { Address = "127.0.0.1", Port = ((IPEndPoint)_listener.LocalEndpoint).Port };
            _dispatcher.Open();
            _peer = _listener.AcceptTcpClient();
            _reader = new StreamReader(_peer.GetStream(), Encoding.ASCII);
            _writer = new StreamWriter(_peer.GetStream(), Encoding.ASCII) { AutoFlush = true, NewLine = "\n" };
        }

        public void Dispose()
        {
            _dispatcher.Dispose();
            _peer.Close();
            _listener.Stop();
        }

        private static string Text(ProtocolMessage message)
        {
            return Encoding.ASCII.GetString(message.Data);
        }

        [Fact]
        public void A_request_gets_its_response_while_a_notification_goes_to_its_own_queue()
        {
            var notified = new ManualResetEventSlim();
            var rawData = 0;
            _dispatcher.NotificationReceived += (s, e) => notified.Set();
            _dispatcher.RawDataReceived += (s, e) => Interlocked.Increment(ref rawData);
            var peer = new Thread(() =>
            {
                Assert.Equal("VERSION", _reader.ReadLine());
                _writer.Write("!TAG 3000\nOK 1.0\n");
            });
            peer.Start();

            var response = _dispatcher.SendRequest(LineParser.Line("VERSION"));
            peer.Join();

            Assert.Equal("OK 1.0", Text(response));
            Assert.True(notified.Wait(2000));
            Assert.Equal("!TAG 3000", Text(_dispatcher.ReceiveNotification(1000)));
            Assert.Null(_dispatcher.ReceiveNotification(50));
            Assert.True(rawData > 0);
            Assert.Equal("VERSION", _dispatcher.RequestString(LineParser.Line("VERSION")));
        }

        [Fact]
        public void A_request_without_an_answer_throws_after_its_timeout()
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();

            Assert.Throws<TransportException>(() => _dispatcher.SendRequest(LineParser.Line("PING"), 300));

            Assert.InRange(watch.ElapsedMilliseconds, 250, 1900);
        }

        [Fact]
        public void The_far_end_closing_raises_ConnectionClosed_and_fails_a_waiting_request()
        {
            var closed = new ManualResetEventSlim();
            var errors = 0;
            _dispatcher.ConnectionClosed += (s, e) => closed.Set();
            _dispatcher.CommandDispatcherError += (s, e) => errors++;
            new Thread(() => { _reader.ReadLine(); _peer.Close(); }).Start();

            Assert.Throws<TransportException>(() => _dispatcher.SendRequest(LineParser.Line("PING"), 5000));

            Assert.True(closed.Wait(2000));
            Assert.Equal(0, errors);
            Assert.Throws<TransportException>(() => _dispatcher.SendMessage(LineParser.Line("PING")));
        }

        [Fact]
        public void BreakRequestOperation_releases_a_waiting_request_with_the_given_response()
        {
            new Thread(() => { _reader.ReadLine(); _dispatcher.BreakRequestOperation(LineParser.Line("ABORTED")); }).Start();

            var response = _dispatcher.SendRequest(LineParser.Line("INVENTORY"), 5000);

            Assert.Equal("ABORTED", Text(response));
        }

        [Fact]
        public void RequestString_cuts_long_messages_and_shows_binary_ones_as_hex()
        {
            _dispatcher.LimitDebugMessageSize = true;
            _dispatcher.MaxDebugMessageSize = 4;
            Assert.Equal("ABCD...", _dispatcher.RequestString(LineParser.Line("ABCDEFGH")));

            _dispatcher.ProtocolFormat = EProtocolFormat.Binary;
            _dispatcher.LimitDebugMessageSize = false;
            Assert.Equal("41420A", _dispatcher.RequestString(LineParser.Line("AB")));
        }
    }
}
