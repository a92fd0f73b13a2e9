namespace Connect.Core.Tag
{
    /// <summary>The representations that TDTEngine translates between.</summary>
    public enum LevelTypeList
    {
        BINARY,
        TAG_ENCODING,
        PURE_IDENTITY,
        LEGACY,
        ELEMENT_STRING
    }
}
