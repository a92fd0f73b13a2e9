/*
 * With All, the dispatcher logs each message it sends or receives.
 */
namespace Connect.Core.IO.Protocol
{
    public enum EProtocolLogtype
    {
        None,
        All
    }
}
