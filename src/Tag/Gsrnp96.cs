/*
 * Epc of 96 bits whose scheme header is 0x2E; HeaderByte is static, and Clone hands the same Data
 * array to a new Gsrnp96.
 */
namespace Connect.Core.Tag
{
    public class Gsrnp96 : Epc
    {
        public Gsrnp96(byte[] data)
            : base(data)
        {
        }

        /// <summary>The GS1 header of the scheme.</summary>
        public static byte HeaderByte
        {
            get { return 0x2E; }
        }

        public override int TagLength
        {
            get { return 96; }
        }

        public override object Clone()
        {
            return new Gsrnp96(Data);
        }
    }
}
