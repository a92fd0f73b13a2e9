namespace Connect.Core.Tag
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Serialized GTIN Tag (SGTIN-96).
    /// 8 Bits Header, 0011 0000 SGTIN-96 Header
    /// 3 Bits Filter Value. 000 to 111
    /// 3 Bits Partition Value
    /// GS1 Company Prefix and Item Reference, split according to the partition value
    /// 38 bits Serial Number
    /// </summary>
    public class Sgtin96 : Epc
    {
        #region Private Fields

        /// <summary>
        /// Nullable caches: null means "not yet decoded from RawBinary", so the getters call
        /// Translate on first use.
        /// </summary>
        private uint? _filter;

        /// <summary>
        /// Compared with IsNullOrEmpty, so an empty GTIN also counts as "not yet decoded".
        /// </summary>
        private string _gtin = string.Empty;

        private ulong? _serialNumber;

        private string _gs1companyprefix = string.Empty;

        private int? _companyPrefixLength;
        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="Sgtin96"/> class.
        /// </summary>
        public Sgtin96()
            : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Sgtin96"/> class.
        /// </summary>
        /// <param name="data">
        /// Byte Array.
        /// </param>
        public Sgtin96(byte[] data)
            : base(data)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Sgtin96"/> class.
        /// </summary>
        /// <param name="data">
        /// URI string.
        /// </param>
        public Sgtin96(string data)
        {
            // A string with the SGTIN-96 tag URI prefix is encoded through the translation engine;
            // any other string is read as hex without checking its length or header.
            if (data.StartsWith("urn:epc:tag:sgtin-96"))
            {
                List<KeyValuePair<string, string>> keyValues = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("taglength", TagLength.ToString())
                };
                // The engine needs the tag length to choose the 96-bit scheme; the filter and
                // prefix length come from the URI itself.
                this.RawBinary = TDTEngine.Instance.Translate(data, keyValues, LevelTypeList.BINARY);
                this.Data = Tools.BinTools.GetBytesFromBinaryString(this.RawBinary, Tools.EEndianess.BigEndian);
            }
            else
            {
                this.Data = Tools.BinTools.GetBytesFromHexString(data); // Handle as HexString
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Sgtin96"/> class.
        /// </summary>
        /// <param name="filter">
        /// The filter.
        /// </param>
        /// <param name="gtin">
        /// The gtin.
        /// </param>
        /// <param name="companyPrefixLength">
        /// The company prefix length.
        /// </param>
        /// <param name="serialNumber">
        /// The serial number.
        /// </param>
        public Sgtin96(uint filter, string gtin, int companyPrefixLength, ulong serialNumber)
        {
            // The fields are seeded before encoding so that the getters return these values
            // without a decode, and so later setters can re-encode.
            this._filter = filter;
            this._gtin = gtin;
            this._companyPrefixLength = companyPrefixLength;
            this._serialNumber = serialNumber;

            List<KeyValuePair<string, string>> keyValues = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("taglength", TagLength.ToString()),
                new KeyValuePair<string, string>("filter", filter.ToString()),
                new KeyValuePair<string, string>("gs1companyprefixlength", companyPrefixLength.ToString())
            };

            // The prefix length passed in the key values tells the engine where the company prefix
            // ends inside the GTIN.
            string elements = $"gtin={gtin};serial={serialNumber}";

            this.RawBinary = TDTEngine.Instance.Translate(elements, keyValues, LevelTypeList.BINARY);
            this.Data = Tools.BinTools.GetBytesFromBinaryString(this.RawBinary, Tools.EEndianess.BigEndian);
         }

        #endregion
        
        #region Public Properties

        /// <summary>
        /// Gets or sets the Company Prefix Length
        /// </summary>
        public int CompanyPrefixLength
        {
            get
            {
                // Translate fills all cached fields at once from RawBinary.
                if (!this._companyPrefixLength.HasValue)
                {
                    this.Translate();
                }

                return this._companyPrefixLength.Value;
            }

            set
            {
                this.DecodeIfCleared();
                this._companyPrefixLength = value;
                this.TranslateBack();
            }
        }

        /// <summary>
        /// Gets or sets the GS1 element string.
        /// </summary>
        public override string GS1ElementString
        {
            get
            {
                return base.GS1ElementString;
            }

            set
            {
                // Filter and prefix length come from the current encoding, so the new element
                // string keeps them; their getters decode it again after a Clear.
                var keyValues = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("taglength", TagLength.ToString()),
                    new KeyValuePair<string, string>("filter", this.Filter.ToString()),
                    new KeyValuePair<string, string>("gs1companyprefixlength", this.CompanyPrefixLength.ToString())
                };

                this.RawBinary = TDTEngine.Instance.Translate(value, keyValues, LevelTypeList.BINARY);
                this.Data = Tools.BinTools.GetBytesFromBinaryString(this.RawBinary, Tools.EEndianess.BigEndian);
                // Clear runs after the new binary is set, so the next getter decodes the new value
                // instead of returning old fields.
                this.Clear();
            }
        }
        
        /// <summary>
        /// Gets or sets the tag URI.
        /// </summary>
        public override string TagUri
        {
            get
            {
                return base.TagUri;
            }

            set
            {
                // No filter is passed because the tag URI carries it; _companyPrefixLength is read
                // from the field, so an empty value is passed if it was never decoded.
                var keyValues = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("taglength", this.TagLength.ToString()),
                    new KeyValuePair<string, string>("gs1companyprefixlength", this._companyPrefixLength.ToString())
                };

                this.RawBinary = TDTEngine.Instance.Translate(EANUCCUtil.UnescapeURI(value), keyValues, LevelTypeList.BINARY);
                this.Data = Tools.BinTools.GetBytesFromBinaryString(this.RawBinary, Tools.EEndianess.BigEndian);
                this.Clear();
            }
        }

        /// <summary>
        /// Gets or sets the pure identity URI.
        /// </summary>
        public override string PureIdentityUri
        {
            get
            {
                return base.PureIdentityUri;
            }

            set
            {
                // A pure identity URI has no filter, so the current filter is carried over;
                // reading Filter may trigger a decode of the old binary first.
                var keyValues = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("taglength", this.TagLength.ToString()),
                    new KeyValuePair<string, string>("filter", this.Filter.ToString()),
                    new KeyValuePair<string, string>("gs1companyprefixlength", this.CompanyPrefixLength.ToString())
                };

                this.RawBinary = TDTEngine.Instance.Translate(EANUCCUtil.UnescapeURI(value), keyValues, LevelTypeList.BINARY);
                this.Data = Tools.BinTools.GetBytesFromBinaryString(this.RawBinary, Tools.EEndianess.BigEndian);
                this.Clear();
            }
        }

        /// <summary>
        /// Gets or sets the hex value.
        /// </summary>
        public override string HexValue
        {
            get
            {
                return base.HexValue;
            }

            set
            {
                this.Data = Tools.BinTools.GetBytesFromHexString(value);
                // The hex text is kept as given, so reading HexValue may return the caller's
                // casing.
                this._hexValue = value;
                // RawBinary must be kept in step with Data because Translate decodes from
                // RawBinary, not Data.
                this.RawBinary = Tools.BinTools.GetBinaryString(this.Data, false);
                this.Clear();
            }
        }

        /// <summary>
        /// Gets or sets the Filter Value
        /// </summary>
        public uint Filter
        {
            get
            {
                if (!this._filter.HasValue)
                {
                    this.Translate();
                }

                return this._filter.Value;
            }

            set
            {
                this.DecodeIfCleared();
                this._filter = value;
                this.TranslateBack();
            }
        }
        
        /// <summary>
        /// Gets or sets GTIN
        /// </summary>
        public string Gtin
        {
            get
            {
                if (string.IsNullOrEmpty(this._gtin))
                {
                    this.Translate();
                }

                return this._gtin;
            }

            set
            {
                this.DecodeIfCleared();
                this._gtin = value;
                this.TranslateBack();
            }
        }

        public string Gs1Companyprefix
        {
            get
            {
                if (string.IsNullOrEmpty(this._gs1companyprefix))
                {
                    this.Translate();
                }

                return this._gs1companyprefix;
            }
        }
        
        /// <summary>
        /// Gets or sets the Serial Number
        /// </summary>
        public ulong SerialNumber
        {
            get
            {
                if (!this._serialNumber.HasValue)
                {
                    this.Translate();
                }

                return this._serialNumber.Value;
            }

            set
            {
                this.DecodeIfCleared();
                this._serialNumber = value;
                this.TranslateBack();
            }
        }

        /// <summary>
        /// Gets the TagLength.
        /// </summary>
        public override int TagLength
        {
            get
            {
                return 96;
            }
        }

        /// <summary>
        /// Gets the HeaderByte.
        /// </summary>
        public static byte HeaderByte
        {
            get
            {
                // 0x30: the first byte of every SGTIN-96 encoding.
                return 48; // Bit-Position {0011 0000}
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// The clone.
        /// </summary>
        /// <returns>
        /// A cloned Sgtin96 object
        /// </returns>
        public override object Clone()
        {
            // A copy made from Data alone; its cached fields are decoded again on demand.
            return new Sgtin96(this.Data);
        }
        
        #endregion

        #region Private Methods

        private void Translate()
        {
            var keyValues = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("taglength", this.TagLength.ToString())
            };
            // The legacy level splits the binary into named tokens; the GTIN is rebuilt from its
            // prefix plus the check digit.
            var tokens = TDTEngine.Instance.TranslateToken(this.RawBinary, keyValues, LevelTypeList.LEGACY);

            this._gtin = tokens["gtinprefix"] + tokens["checkdigit"];
            this._gs1companyprefix = tokens["gs1companyprefix"];
            // The prefix length is taken from the digit count of the decoded prefix, e.g.
            // "0614141" gives 7.
            this._companyPrefixLength = this._gs1companyprefix.Length;
            this._serialNumber = ulong.Parse(tokens["serial"]);
            this._filter = uint.Parse(tokens["filter"]);
        }
        
        /// <summary>
        /// Resets the cached fields so the next getter decodes again.
        /// </summary>
        private void Clear()
        {
            this._serialNumber = null;

            this._gtin = null;

            this._gs1companyprefix = null;

            this._filter = null;

            this._companyPrefixLength = null;
        }

        /// <summary>
        /// Decodes the current binary when the cached fields are empty, so that a setter changes
        /// only its own part. The fields are filled and cleared together.
        /// </summary>
        private void DecodeIfCleared()
        {
            if (!this._filter.HasValue)
            {
                this.Translate();
            }
        }

        private void TranslateBack()
        {
            // Checks run before encoding so a half-set tag is never written to RawBinary.
            if (_filter == null)
            {
                throw new ArgumentNullException("Filter");
            }

            if (string.IsNullOrEmpty(_gtin))
            {
                throw new ArgumentNullException("GTIN");
            }

            if (_serialNumber == null)
            {
                throw new ArgumentNullException("Serial");
            }

            var keyValues = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("taglength", this.TagLength.ToString()),
                new KeyValuePair<string, string>("filter", this._filter.ToString()),
                new KeyValuePair<string, string>("gs1companyprefixlength", this.CompanyPrefixLength.ToString())
            };

            var elements = $"gtin={this._gtin};serial={this._serialNumber}";

            this.RawBinary = TDTEngine.Instance.Translate(elements, keyValues, LevelTypeList.BINARY);
            this.Data = Tools.BinTools.GetBytesFromBinaryString(this.RawBinary, Tools.EEndianess.BigEndian);
            // A new GTIN may carry another company prefix; the getter decodes it again.
            this._gs1companyprefix = null;
        }
        #endregion
    }
}
