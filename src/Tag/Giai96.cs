/*
 * Epc of 96 bits whose scheme header is 0x34; HeaderByte is static, and Clone hands the same Data
 * array to a new Giai96.
 */
namespace Connect.Core.Tag
{
    public class Giai96 : Epc
    {
        public Giai96(byte[] data)
            : base(data)
        {
        }

        /// <summary>The GS1 header of the scheme.</summary>
        public static byte HeaderByte
        {
            get { return 0x34; }
        }

        public override int TagLength
        {
            get { return 96; }
        }

        public override object Clone()
        {
            return new Giai96(Data);
        }
    }
}
