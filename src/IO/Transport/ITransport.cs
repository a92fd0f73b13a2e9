namespace Connect.Core.IO.Transport
{
    /// <summary>
    /// A byte link to a device. Failures throw TransportException; Read blocks until data arrives
    /// and returns 0 once the far end has closed the link.
    /// </summary>
    public interface ITransport
    {
        string ConnectionInfo { get; }

        void Open();

        void Close();

        void Write(byte[] data);

        int Read(byte[] buffer, int offset, int count);
    }
}
