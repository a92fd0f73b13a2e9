// Stand-in for the platform transports (assembly Connect.Core.Windows, which DeviceService loads by
// name for <Transport> types): a plain TCP client link.
using System;
using System.IO;
using System.Net.Sockets;
using Connect.Core.IO.Transport;

namespace Connect.Core.Windows
{
    public class TcpTransport : ITransport
    {
        private TcpClient _client;
        private NetworkStream _stream;

        public string Address { get; set; }

        public int Port { get; set; }

        public string ConnectionInfo
        {
            get { return "tcp://" + Address + ":" + Port; }
        }

        public void Open()
        {
            Close();
            try
            {
                _client = new TcpClient { NoDelay = true };
                _client.Connect(Address, Port);
                _stream = _client.GetStream();
            }
            catch (Exception ex) when (ex is SocketException || ex is IOException)
            {
                Close();
                throw new TransportException("Cannot connect to " + ConnectionInfo + ".", ex);
            }
        }

        public void Close()
        {
            if (_client != null)
            {
                _client.Close();
                _client = null;
                _stream = null;
            }
        }

        public void Write(byte[] data)
        {
            try
            {
                Stream().Write(data, 0, data.Length);
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is SocketException)
            {
                throw new TransportException("Writing to " + ConnectionInfo + " failed.", ex);
            }
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            try
            {
                return Stream().Read(buffer, offset, count);
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is SocketException)
            {
                throw new TransportException("Reading from " + ConnectionInfo + " failed.", ex);
            }
        }

        private NetworkStream Stream()
        {
            var stream = _stream;
            if (stream == null)
                throw new TransportException(ConnectionInfo + " is not open.");
            return stream;
        }
    }
}
