/*
 * Epc of 198 bits whose scheme header is 0x36; HeaderByte is static, and Clone hands the same Data
 * array to a new Sgtin198.
 */
namespace Connect.Core.Tag
{
    public class Sgtin198 : Epc
    {
        public Sgtin198(byte[] data)
            : base(data)
        {
        }

        /// <summary>The GS1 header of the scheme.</summary>
        public static byte HeaderByte
        {
            get { return 0x36; }
        }

        public override int TagLength
        {
            get { return 198; }
        }

        public override object Clone()
        {
            return new Sgtin198(Data);
        }
    }
}
