/*
 * Data bits per serial character; each value equals the bit count.
 */
namespace Connect.Core.IO.Transport
{
    public enum EDataBits
    {
        Seven = 7,
        Eight = 8
    }
}
