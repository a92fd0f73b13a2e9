using System;

namespace Connect.Core.Tag
{
    /// <summary>
    /// TID Memory Map
    /// Allocation Class Identifier        ( 0xE2 )
    /// Tag Mask Designer Identifier       ( 0x000 – 0xEF0 )
    /// Tag Model Number                   ( 0x000 – 0xFFF )
    /// Extended Tag Identification (XTID) ( Value 1 )
    /// Command Set                        ( Bitvector )
    /// Header                             ( Value )
    /// Security Version                   ( Value )
    /// OEM                                ( Value )
    /// RFU                                ( Bitvector )
    /// Unique Tag Serialization           ( String )
    /// 
    /// Usually the Manufacturer ID and Model ID are
    /// combined and known as the Manufacturer-ID/Model-ID
    /// </summary>
    public class TID
    {
        #region Private Variables

        private byte[] _data;

        #endregion

        #region Constructor

        /// <summary>
        /// User byte[] to construct the TID
        /// </summary>
        /// <param name="data">ID Field</param>
        public TID(byte[] data)
        {
            this.TagModelNumber = 0;
            this.TagMaskDesignerIdentifier = 0;
            this.ManufacturerIDModelID = 0;
            this.SerialNumber = 0;
            this.XtidHeader = null;

            // The array is kept by reference, so later changes by the caller show through ClassID.
            this._data = data;

            //The Class Identifier of an EPCglobal TID is 0xE2 (11100010).
            if ( data[ 0 ] == 0xE2 )
            {
                // Takes the 12 bits spanning byte 1 and the high nibble of byte 2, e.g. 0x80 0x11
                // gives 0x801.
                this.TagMaskDesignerIdentifier = data[ 1 ];
                this.TagMaskDesignerIdentifier <<= 4;
                this.TagMaskDesignerIdentifier |= data[ 2 ] >> 4;

                //could exceed single byte max value 255, taking the lower 4 bits of the 3rd byte and the 4th byte
                this.TagModelNumber = data[ 2 ];
                this.TagModelNumber &= 0x0f;
                this.TagModelNumber <<= 8;
                this.TagModelNumber |= data[ 3 ];

                // Combine 2nd to 4th byte to a single value
                this.ManufacturerIDModelID = data[ 1 ];
                this.ManufacturerIDModelID <<= 8;
                this.ManufacturerIDModelID |= data[ 2 ];
                this.ManufacturerIDModelID <<= 8;
                this.ManufacturerIDModelID |= data[ 3 ];

                // This part is optional, check if the upcoming bytes exist to avoid IndexOutOfRangeExceptions
                if ( data.Length >= 6 )
                {
                    // Only bytes 4 and 5 are passed; anything after them is not read here.
                    this.XtidHeader = new XTIDHeader( new byte[] { data[ 4 ], data[ 5 ] } );
                }
            }
            else
            {
                throw new ArgumentException("This is not a valid TID according to EPCglobal standards!");
            }
        }
        #endregion
        
        #region Public Properties

        /// <summary>
        /// Class Identifier
        /// </summary>
        public string ClassID
        {
            get
            {
                if( this._data != null )
                {
                    // The decimal byte value, so 0xE2 gives "226".
                    return ( this._data[ 0 ] ).ToString();
                }
                
                return string.Empty;
            }
        }

        public int TagModelNumber { get; private set; }

        public int TagMaskDesignerIdentifier { get; private set; }

        public int ManufacturerIDModelID { get; private set; }

        public ulong SerialNumber { get; set; }

        public XTIDHeader XtidHeader { get; set; }

        #endregion
    }
}
