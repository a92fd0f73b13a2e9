/*
 * Epc of 96 bits whose scheme header is 0x2D; HeaderByte is static, and Clone hands the same Data
 * array to a new Gsrn96.
 */
namespace Connect.Core.Tag
{
    public class Gsrn96 : Epc
    {
        public Gsrn96(byte[] data)
            : base(data)
        {
        }

        /// <summary>The GS1 header of the scheme.</summary>
        public static byte HeaderByte
        {
            get { return 0x2D; }
        }

        public override int TagLength
        {
            get { return 96; }
        }

        public override object Clone()
        {
            return new Gsrn96(Data);
        }
    }
}
