/*
 * Creates UnknownEpc objects from given bytes, or from twelve random bytes when no data is
 * supplied, reporting 0x00 as its header byte.
 */
using System;

namespace Connect.Core.Tag
{
    public class UnknownEpcFactory : IEpcFactory
    {
        private readonly Random random = new Random();
        #region IEpcFactory Members

        public Type EpcType
        {
            get { return typeof(UnknownEpc); }
        }

        public byte HeaderByte
        {
            get { return 0x00; }
        }

        public Epc CreateInstance(byte[] data)
        {
            return new UnknownEpc(data);
        }

        public Epc CreateInstance()
        {
            // Every byte is random, including byte 0, so the result need not start with this
            // factory's 0x00 header.
            var rand = new Byte[12];
            random.NextBytes(rand);
            return CreateInstance(rand);
        }

        #endregion
    }
}
