namespace Connect.Core.Tag
{
    using System;

    public static class EANUCCUtil
    {
        /// <summary>Decodes the %XX escapes of an EPC URI.</summary>
        public static string UnescapeURI(string uri)
        {
            return Uri.UnescapeDataString(uri);
        }
    }
}
