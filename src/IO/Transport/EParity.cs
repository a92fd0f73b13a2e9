/*
 * Parity modes of a serial line, numbered 0 to 4 in order.
 */
namespace Connect.Core.IO.Transport
{
    public enum EParity
    {
        None,
        Odd,
        Even,
        Mark,
        Space
    }
}
