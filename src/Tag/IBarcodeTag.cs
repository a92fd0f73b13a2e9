/*
 * Marker interface for barcode tags; it declares no members.
 */
namespace Connect.Core.Tag
{
    public interface IBarcodeTag
    {
    }
}
