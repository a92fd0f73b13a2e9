// Part of the reader stand-in: the line protocol that SimulatedReaderDevice speaks. Each message is
// one ASCII line ending in '\n'; answers start with OK or ERR, and lines the reader sends unasked
// start with '!'.
using System;
using System.Linq;
using System.Text;
using Connect.Core.IO.Protocol;

namespace Connect.Devices.Simulated
{
    public class SimulatedLineParser : IMessageParser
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

        public static string Text(ProtocolMessage message)
        {
            return Encoding.ASCII.GetString(message.Data);
        }
    }
}
