// Stand-in for the maker's licence library (Connect.Licensing): it parses the licence XML and checks
// its signature against PublicKey.Key. The maker's key is not part of these sources, so PublicKey.Key
// is empty and every licence is refused.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Connect.Licensing.Validation;

namespace Connect.Licensing
{
    public enum LicenseType
    {
        Trial,
        Business
    }

    /// <summary>
    /// &lt;License&gt;&lt;Type/&gt;&lt;Expiration/&gt;&lt;ProductFeatures&gt;&lt;Feature name="…"&gt;true&lt;/Feature&gt;&lt;/ProductFeatures&gt;&lt;Signature/&gt;&lt;/License&gt;;
    /// the signature is an ECDSA P-256/SHA-256 signature, base64, over the element without Signature.
    /// </summary>
    public class License
    {
        private XElement _xml;

        public LicenseType Type { get; private set; }

        public DateTime Expiration { get; private set; }

        public LicenseAttributes ProductFeatures { get; private set; }

        internal string Signature { get; private set; }

        internal byte[] SignedData
        {
            get
            {
                var copy = new XElement(_xml);
                copy.Elements("Signature").Remove();
                return Encoding.UTF8.GetBytes(copy.ToString(SaveOptions.DisableFormatting));
            }
        }

        public static License Load(string xml)
        {
            var root = XDocument.Parse(xml).Root;
            var expiration = (string)root.Element("Expiration");
            return new License
            {
                _xml = root,
                Type = (LicenseType)Enum.Parse(typeof(LicenseType), (string)root.Element("Type") ?? "Trial"),
                Expiration = expiration == null
                    ? DateTime.MaxValue.ToUniversalTime()
                    : DateTime.Parse(expiration, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal),
                ProductFeatures = new LicenseAttributes(root.Element("ProductFeatures")),
                Signature = (string)root.Element("Signature")
            };
        }

        public IStartValidationChain Validate()
        {
            return new ValidationChain(this);
        }
    }

    public class LicenseAttributes
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        internal LicenseAttributes(XElement features)
        {
            if (features == null)
                return;
            foreach (var feature in features.Elements())
            {
                _values[(string)feature.Attribute("name")] = feature.Value;
            }
        }

        public IDictionary<string, string> GetAll()
        {
            return new Dictionary<string, string>(_values);
        }
    }
}

namespace Connect.Licensing.Validation
{
    public interface IStartValidationChain
    {
        IValidationChain Signature(string publicKey);
    }

    public interface IValidationChain
    {
        IEnumerable<IValidationFailure> AssertValidLicense();
    }

    public interface IValidationFailure
    {
        string Message { get; }

        string HowToResolve { get; }
    }

    internal class ValidationFailure : IValidationFailure
    {
        public string Message { get; set; }

        public string HowToResolve { get; set; }
    }

    internal class ValidationChain : IStartValidationChain, IValidationChain
    {
        private readonly License _license;
        private string _publicKey;

        public ValidationChain(License license)
        {
            _license = license;
        }

        public IValidationChain Signature(string publicKey)
        {
            _publicKey = publicKey;
            return this;
        }

        public IEnumerable<IValidationFailure> AssertValidLicense()
        {
            if (string.IsNullOrEmpty(_license.Signature))
            {
                yield return new ValidationFailure { Message = "The licence has no signature", HowToResolve = "Use the signed licence file you received" };
                yield break;
            }
            if (!Verify())
            {
                yield return new ValidationFailure { Message = "The licence signature is invalid", HowToResolve = "Use an unchanged licence file issued for this product" };
            }
        }

        private bool Verify()
        {
            try
            {
                using (var ecdsa = ECDsa.Create())
                {
                    ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(_publicKey), out _);
                    return ecdsa.VerifyData(_license.SignedData, Convert.FromBase64String(_license.Signature), HashAlgorithmName.SHA256);
                }
            }
            catch (Exception)
            {
                // No key, a malformed key or a malformed signature: nothing verifies.
                return false;
            }
        }
    }
}

namespace Connect.Core
{
    public class LicenseException : Exception
    {
        public LicenseException(string message) : base(message)
        {
        }
    }

    /// <summary>The maker's public licence key is not in these sources; none is made, so nothing verifies.</summary>
    public static class PublicKey
    {
        public static string Key
        {
            get { return string.Empty; }
        }
    }
}
