/*
 * Serial flow-control modes: none, XON/XOFF, RTS, or both combined.
 */
namespace Connect.Core.IO.Transport
{
    public enum EHandshake
    {
        None,
        XOnXOff,
        RequestToSend,
        RequestToSendXOnXOff
    }
}
