namespace Connect.Core.IO.Protocol
{
    /// <summary>A driver's protocol: framing of received bytes, messages from frames and back.</summary>
    public interface IMessageParser
    {
        /// <summary>Finds the next frame in the first length bytes of buffer.</summary>
        DelimiterResult FindMessage(byte[] buffer, int length);

        ProtocolMessage Parse(byte[] frame);

        /// <summary>True for messages the device sends unasked; they do not answer a request.</summary>
        bool IsNotification(ProtocolMessage message);

        byte[] Serialize(ProtocolMessage message);
    }
}
