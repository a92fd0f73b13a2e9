using Connect.Core.Devices;

namespace Connect.Core.Tag
{
    public interface ITag
    {
        ETransponderType TransponderType { get; }

        IIdentifier Identifier { get; }

        /// <summary>The identifier the tag had when it was first seen.</summary>
        IIdentifier OriginalIdentifier { get; }

        /// <summary>The device that saw the tag.</summary>
        IDevice Device { get; }
    }
}
