using System;

namespace Connect.Core.Tag
{
    /// <summary>What identifies a tag (an EPC, a UID); equal identifiers mean the same tag.</summary>
    public interface IIdentifier : ICloneable
    {
    }
}
