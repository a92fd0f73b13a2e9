/*
 * Stop-bit settings; values follow declaration order, so OnePointFive is 3.
 */
namespace Connect.Core.IO.Transport
{
    public enum EStopBits
    {
        None,
        One,
        Two,
        OnePointFive
    }
}
