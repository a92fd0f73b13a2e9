namespace Connect.Core.IO.Protocol
{
    /// <summary>One message of a device protocol; drivers may derive their own message types.</summary>
    public class ProtocolMessage
    {
        public ProtocolMessage(byte[] data)
        {
            Data = data;
        }

        public byte[] Data { get; private set; }
    }
}
