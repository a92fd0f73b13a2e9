using System;

namespace Connect.Core.Tag
{
    /// <summary>
    ///     A factory for creating instances of Gsrnp96.
    /// </summary>
    public class Gsrnp96Factory : IEpcFactory
    {
        /// <summary>
        /// One Random per factory, so each call continues the same sequence instead of reseeding.
        /// </summary>
        private Random random = new Random();

        /// <summary>
        ///     The type of Epc that the factory creates
        /// </summary>
        /// <value>
        ///     An instance of <see cref="System.Type" />  that represents the type of object
        ///     that the factory creates
        /// </value>
        public Type EpcType
        {
            get { return typeof (Gsrnp96); }
        }

        /// <summary>
        ///     Gets the header byte that is used to indicate the encoding scheme.
        /// </summary>
        /// <value>
        ///     The header byte that is used to indicate the encoding scheme.
        /// </value>
        public byte HeaderByte
        {
            get { return Gsrnp96.HeaderByte; }
        }

        /// <summary>
        ///     Builds a new Epc object from a byte array.
        /// </summary>
        /// <param name="data">The binary data.</param>
        /// <returns>The new epc tag.</returns>
        public Epc CreateInstance(Byte[] data)
        {
            return new Gsrnp96(data);
        }

        /// <summary>
        ///     Builds a new instance of Epc with a random serial number.
        /// </summary>
        /// <returns>The new Epc.</returns>
        public Epc CreateInstance()
        {
            // Builds 12 bytes (96 bits): byte 0 is the header, byte 1 is always 24, bytes 4 and 7
            // are always zero, and bytes 2-3, 5-6 and 8-11 are random.
            var random2 = new Byte[2];
            var random4 = new Byte[4];
            var epc_data = new Byte[12];
            epc_data[0] = Gsrnp96.HeaderByte;
            epc_data[1] = 24;
            random.NextBytes(random2);
            epc_data[2] = random2[0];
            epc_data[3] = random2[1];
            epc_data[4] = 0;
            // random2 is reused, so bytes 2-3 must be copied out before this call overwrites
            // it.
            random.NextBytes(random2);
            epc_data[5] = random2[0];
            epc_data[6] = random2[1];
            epc_data[7] = 0;
            random.NextBytes(random4);
            epc_data[8] = random4[0];
            epc_data[9] = random4[1];
            epc_data[10] = random4[2];
            epc_data[11] = random4[3];

            // Goes through CreateInstance(data) so random tags take the same construction path as
            // tag data that is read in.
            return CreateInstance(epc_data);
        }
    }
}
