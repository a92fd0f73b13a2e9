/*
 * Tests the command dispatcher against a bare TCP listener on the loopback address, which plays
 * the far end by hand: it reads request lines and writes reply lines itself. xUnit builds a new
 * instance for each test, so each test gets its own listener, its own dispatcher connected to it
 * through TcpTransport, and its own accepted socket, and Dispose closes them. The tests cover a
 * response and a notification that arrive together, a request's own timeout, the far end closing,
 * releasing a waiting request, and how RequestString renders messages.
 */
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
using Connect.Devices.Simulated;
using Xunit;

namespace Connect.Core.Tests
{
    public class CommandDispatcherTests : IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly CommandDispatcher _dispatcher = new CommandDispatcher(TimeSpan.FromSeconds(2));
        private TcpClient _peer;
        private StreamReader _reader;
        private StreamWriter _writer;

        public CommandDispatcherTests()
        {
            // The listener must be started before Open, because Open connects to it;
            // AcceptTcpClient after Open then returns the dispatcher's connection.
            _listener.Start();
            _dispatcher.Parser = new SimulatedLineParser();
            _dispatcher.ProtocolFormat = EProtocolFormat.ASCII;
            _dispatcher.Transport = new TcpTransport { Address = "127.0.0.1", Port = ((IPEndPoint)_listener.LocalEndpoint).Port };
            _dispatcher.Open();
            _peer = _listener.AcceptTcpClient();
            _reader = new StreamReader(_peer.GetStream(), Encoding.ASCII);
            // AutoFlush puts each Write on the socket at once, and NewLine "\n" matches the
            // newline-ended lines the tests read and write.
            _writer = new StreamWriter(_peer.GetStream(), Encoding.ASCII) { AutoFlush = true, NewLine = "\n" };
        }

        public void Dispose()
        {
            _dispatcher.Dispose();
            _peer.Close();
            _listener.Stop();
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
                // The notification comes before the response in the same write, so the dispatcher
                // must split one read into two lines and must not take the notification as the
                // answer to VERSION.
                _writer.Write("!TAG 3000\nOK 1.0\n");
            });
            peer.Start();

            var response = _dispatcher.SendRequest(SimulatedLineParser.Line("VERSION"));
            peer.Join();

            Assert.Equal("OK 1.0", SimulatedLineParser.Text(response));
            Assert.True(notified.Wait(2000));
            Assert.Equal("!TAG 3000", SimulatedLineParser.Text(_dispatcher.ReceiveNotification(1000)));
            // A second wait must come back empty after 50 ms, which shows the notification was
            // queued only once.
            Assert.Null(_dispatcher.ReceiveNotification(50));
            Assert.True(rawData > 0);
            // The ASCII rendering shows the request without the newline that Line appends; the
            // binary case in the last test shows that newline as 0A.
            Assert.Equal("VERSION", _dispatcher.RequestString(SimulatedLineParser.Line("VERSION")));
        }

        [Fact]
        public void A_request_without_an_answer_throws_after_its_timeout()
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();

            // No thread answers here, so the request can only end through its own 300 ms timeout.
            Assert.Throws<TransportException>(() => _dispatcher.SendRequest(SimulatedLineParser.Line("PING"), 300));

            // The upper bound stays below the 2 seconds given to the constructor, so the test
            // fails if the call waited that long instead of its own 300 ms.
            Assert.InRange(watch.ElapsedMilliseconds, 250, 1900);
        }

        [Fact]
        public void The_far_end_closing_raises_ConnectionClosed_and_fails_a_waiting_request()
        {
            var closed = new ManualResetEventSlim();
            var errors = 0;
            _dispatcher.ConnectionClosed += (s, e) => closed.Set();
            _dispatcher.CommandDispatcherError += (s, e) => errors++;
            // The peer reads the request before closing, so the close comes after the request has
            // been sent.
            new Thread(() => { _reader.ReadLine(); _peer.Close(); }).Start();

            Assert.Throws<TransportException>(() => _dispatcher.SendRequest(SimulatedLineParser.Line("PING"), 5000));

            Assert.True(closed.Wait(2000));
            // A close by the far end is reported through ConnectionClosed, not as a dispatcher
            // error.
            Assert.Equal(0, errors);
            Assert.Throws<TransportException>(() => _dispatcher.SendMessage(SimulatedLineParser.Line("PING")));
        }

        [Fact]
        public void BreakRequestOperation_releases_a_waiting_request_with_the_given_response()
        {
            // The peer only reads the request and never replies, so the only thing that ends the
            // wait is the break and the response bytes it is given.
            new Thread(() => { _reader.ReadLine(); _dispatcher.BreakRequestOperation(SimulatedLineParser.Line("ABORTED")); }).Start();

            var response = _dispatcher.SendRequest(SimulatedLineParser.Line("INVENTORY"), 5000);

            Assert.Equal("ABORTED", SimulatedLineParser.Text(response));
        }

        [Fact]
        public void RequestString_cuts_long_messages_and_shows_binary_ones_as_hex()
        {
            // With the limit on and set to 4, only the first four characters are kept and "..." is
            // added, so ABCDEFGH becomes ABCD....
            _dispatcher.LimitDebugMessageSize = true;
            _dispatcher.MaxDebugMessageSize = 4;
            Assert.Equal("ABCD...", _dispatcher.RequestString(SimulatedLineParser.Line("ABCDEFGH")));

            _dispatcher.ProtocolFormat = EProtocolFormat.Binary;
            _dispatcher.LimitDebugMessageSize = false;
            // In binary format the whole message shows as hex, newline included: A is 41, B is 42
            // and the newline is 0A.
            Assert.Equal("41420A", _dispatcher.RequestString(SimulatedLineParser.Line("AB")));
        }
    }
}
