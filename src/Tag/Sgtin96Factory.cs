/*
 * Creates Sgtin96 EPC objects, either by wrapping caller-supplied bytes or by building a fresh
 * 12-byte array of fixed header values and random fields. The parameterless CreateInstance
 * composes the array and then passes it to the byte-array overload, so both paths build the EPC
 * the same way.
 */
using System;

namespace Connect.Core.Tag
{
    public class Sgtin96Factory : IEpcFactory
    {
        private readonly Random random = new Random();
        #region IEpcFactory Members

        public Type EpcType
        {
            get { return typeof(Sgtin96); }
        }

        public byte HeaderByte
        {
            get { return Sgtin96.HeaderByte; }
        }

        public Epc CreateInstance(byte[] data)
        {
            return new Sgtin96(data);
        }

        public Epc CreateInstance()
        {
            var rand = new Byte[2];
            var rand4 = new Byte[4];
            var data = new Byte[12];
            // Byte 0 is the Sgtin96 header and byte 1 is fixed at 24; bytes 2-3 and 5-6 get random
            // values, bytes 4 and 7 stay zero, and bytes 8-11 get four random bytes.
            data[0] = Sgtin96.HeaderByte;
            data[1] = 24;

            random.NextBytes(rand);
            data[2] = rand[0];
            data[3] = rand[1];
            data[4] = 0;

            random.NextBytes(rand);
            data[5] = rand[0];
            data[6] = rand[1];
            data[7] = 0;

            random.NextBytes(rand4);
            data[8] = rand4[0];
            data[9] = rand4[1];
            data[10] = rand4[2];
            data[11] = rand4[3];

            return CreateInstance(data);
        }

        #endregion
    }
}
