namespace Connect.Core.Tag
{
    using System;

    /// <summary>Creates the EPCs of one scheme, known by its header byte.</summary>
    public interface IEpcFactory
    {
        Type EpcType { get; }

        byte HeaderByte { get; }

        Epc CreateInstance(byte[] data);

        Epc CreateInstance();
    }
}
