/*
 * Encrypts and decrypts strings with Windows DPAPI under the current user's account and stores the
 * ciphertext as Base64, so only that Windows user can decode a stored value. Empty or whitespace
 * input and any failure both give an empty string, so callers cannot tell a failure from an empty
 * value.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace taltarex.Downloader.UI.Settings
{
    public class DataProtection
    {

        /// <summary>
        /// Passed as the optional entropy to both Protect and Unprotect, so data must be decoded
        /// with the same bytes it was encoded with.
        /// </summary>
        private static readonly byte[] Key = new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 };

        static public string EncodeString(string text) 
        {
            if (string.IsNullOrWhiteSpace(text))
                return string.Empty;

            try
            {
                return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(text), Key, DataProtectionScope.CurrentUser));
            }
            catch (Exception)
            {
                return "";
            }
        }

        static public string DecodeString(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return string.Empty;

            try
            {
                // Invalid Base64, or data protected by another user or with other entropy, throws
                // here and ends in the empty-string result.
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(text), Key, DataProtectionScope.CurrentUser));
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
