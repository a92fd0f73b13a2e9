/*
 * Selects whether RequestString shows messages as ASCII text or hex.
 */
namespace Connect.Core.IO.Protocol
{
    public enum EProtocolFormat
    {
        ASCII,
        Binary
    }
}
