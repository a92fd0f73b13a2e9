/*
 * Transponder kinds; EPC_GEN2 is the single member, value 0.
 */
namespace Connect.Core.Tag
{
    public enum ETransponderType
    {
        EPC_GEN2
    }
}
