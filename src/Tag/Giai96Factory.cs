/*
 * Creates Giai96 tags, either by wrapping bytes the caller supplies or by filling a 12-byte array
 * with the header byte, a fixed second byte and random bytes. The filled array is then passed
 * through the byte-array overload, so both paths build the tag the same way.
 */
using System;

namespace Connect.Core.Tag
{
    public class Giai96Factory : IEpcFactory
    {
        System.Random random = new System.Random();

        public Type EpcType { get { return typeof(Giai96); } }

        public byte HeaderByte { get { return Giai96.HeaderByte; } }

        public Epc CreateInstance(byte[] data)
        {
            return new Giai96(data);
        }

        public Epc CreateInstance()
        {
            byte[] random2 = new byte[2];
            byte[] random4 = new byte[4];

            byte[] data = new byte[12];

            data[0] = Giai96.HeaderByte;
            data[1] = 24;

            // The two-byte buffer is refilled before each pair is copied, so the two pairs come
            // from separate draws.
            random.NextBytes(random2);
            data[2] = random2[0];
            data[3] = random2[1];
            // Bytes 4 and 7 stay zero, so only eight of the twelve bytes vary between generated
            // tags.
            data[4] = 0x00;

            random.NextBytes(random2);
            data[5] = random2[0];
            data[6] = random2[1];
            data[7] = 0x00;

            random.NextBytes(random4);
            data[8] = random4[0];
            data[9] = random4[1];
            data[10] = random4[2];
            data[11] = random4[3];

            return this.CreateInstance(data);
        }
    }
}
