using System;
using System.Security.Cryptography;
using System.Text;
using taltarex.Downloader.UI.Contexts;
using taltarex.Tools;

namespace taltarex.Downloader.UI.Licensing
{
    /// <summary>
    /// Checks the album download licence key kept in SystemSettings and counts the free album
    /// downloads left there. A key is the Base64 text of an order id (a GUID) encrypted with AES
    /// under the application's key and IV; any other text is refused.
    /// </summary>
    public class LicenseChecker
    {
        private readonly byte[] _key;
        private readonly byte[] _iv;
        private readonly IGlobalContext _globalContext;

        public LicenseChecker(byte[] key, byte[] iv, IGlobalContext globalContext)
        {
            _key = key;
            _iv = iv;
            _globalContext = globalContext;
        }

        /// <summary>
        /// Raised after the stored key was checked again or a free album was used.
        /// </summary>
        public event EventHandler LicenseUpdated;

        public bool IsLicenseKeyValid { get; private set; }

        public bool IsFreeAlbumDownloadExpired
        {
            get { return _globalContext.SystemSettings.FreeAlbumsCount <= 0; }
        }

        /// <summary>
        /// Checks the stored key again; called at start and after a key was entered.
        /// </summary>
        public void UpdateLicense()
        {
            IsLicenseKeyValid = CheckKey(_globalContext.SystemSettings.DownloadAlbumLicenseKey);
            LicenseUpdated.Raise(this, EventArgs.Empty);
        }

        public bool CheckKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
                return false;

            try
            {
                byte[] cipher = Convert.FromBase64String(key.Trim());
                using (var aes = Aes.Create())
                using (ICryptoTransform decryptor = aes.CreateDecryptor(_key, _iv))
                {
                    byte[] orderId = decryptor.TransformFinalBlock(cipher, 0, cipher.Length);
                    Guid guid;
                    return Guid.TryParse(Encoding.UTF8.GetString(orderId), out guid);
                }
            }
            catch (Exception)
            {
                // Not Base64, not whole blocks, or a padding that this key and IV did not make.
                return false;
            }
        }

        public void DecreaseFreeAlbumsCount()
        {
            if (_globalContext.SystemSettings.FreeAlbumsCount > 0)
                _globalContext.SystemSettings.FreeAlbumsCount--;
            LicenseUpdated.Raise(this, EventArgs.Empty);
        }
    }
}
