/*
 * Creates Sgtin198 tags from bytes the caller supplies, or from a generated 25-byte array passed
 * through the byte-array overload.
 */
using System;

namespace Connect.Core.Tag
{
    public class Sgtin198Factory : IEpcFactory 
    {
        System.Random _random = new System.Random();

        public Type EpcType { get { return typeof(Sgtin198); } }

        public byte HeaderByte { get { return Sgtin198.HeaderByte; } }

        public Epc CreateInstance(byte[] data)
        {
            return new Sgtin198(data);
        }

        public Epc CreateInstance()
        {
            byte[] random2 = new byte[2];
            byte[] random4 = new byte[4];

            // Only indexes 0 through 11 are written below, so indexes 12 to 24 keep the zero that
            // a new array starts with.
            byte[] data = new byte[25];

            data[0] = Sgtin198.HeaderByte;
            data[1] = 24;

            _random.NextBytes(random2);
            data[2] = random2[0]; 
            data[3] = random2[1]; 
            data[4] = 0x00;         

            _random.NextBytes(random2);
            data[5] = random2[0];
            data[6] = random2[1];
            data[7] = 0x00;

            // The layout matches the Giai96 factory: two random pairs each followed by a zero
            // byte, then four random bytes ending at index 11.
            _random.NextBytes(random4);
            data[8] = random4[0];
            data[9] = random4[1];
            data[10] = random4[2];
            data[11] = random4[3];

            return this.CreateInstance(data);
        }
    }
}
