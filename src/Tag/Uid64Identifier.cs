/*
 * Holds a 64-bit tag UID that can be built from a number, from an 8-byte array read big-endian, or
 * from a hex string of 8 bytes, and compares, hashes, prints and clones by that value alone.
 */
namespace Connect.Core.Tag
{
    using System;

    public class Uid64Identifier : IIdentifier
    {
        private ulong _uid;

        public Uid64Identifier(ulong uid)
        {
            this._uid = uid;
        }

        public Uid64Identifier(byte[] id)
        {
            // Any length other than 8 bytes is rejected before conversion, so shorter, longer or
            // empty arrays all throw here.
            if (id.Length != 8)
            {
                throw new ArgumentOutOfRangeException("The id of an Uid64Identifier tag has to be 64 bit");
            }
          
            this._uid = Tools.BinTools.GetUInt64(id, 0, Tools.EEndianess.BigEndian);
        }

        public Uid64Identifier(string uidStr)
        {
            byte[] uid = Tools.BinTools.GetBytesFromHexString(uidStr);
            if (uid.Length != 8)
            {
                throw new ArgumentException("UID length has to be 64 bits.");
            }

            _uid = Tools.BinTools.GetUInt64Bits(uid, 0);
        }

        protected Uid64Identifier(Uid64Identifier original)
        {
            this._uid = original.Uid;
        }

        #region properties
        public ulong Uid
        {
            get { return _uid; }
        }
        #endregion

        #region methods
        public override string ToString()
        {
            // X16 pads to 16 uppercase hex digits, so a UID of 255 prints as 00000000000000FF.
            return _uid.ToString("X16");
        }

        public override bool Equals(object obj)
        {
            // Null or any other type compares unequal; two instances with the same UID are equal,
            // which matches GetHashCode.
            Uid64Identifier other = obj as Uid64Identifier;

            if (other == null)
            {
                return false;
            }

            return (this._uid == other._uid);
        }

        public override int GetHashCode()
        {
            return _uid.GetHashCode();
        }

        public object Clone()
        {
            // Goes through the protected copy constructor, which copies only the UID.
            return new Uid64Identifier(this);
        }
        
        #endregion
    }
}
