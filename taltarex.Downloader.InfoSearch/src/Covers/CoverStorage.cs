using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace taltarex.Models
{
    /// <summary>
    /// Keeps the cover images that a CoverProvider fetched, by their address: in memory for the
    /// storage's life and, unless it is MemoryOnly, also as files in %TEMP%\taltarexCovers for the
    /// next start.
    /// </summary>
    public class CoverStorage
    {
        public enum CoverStorageMode
        {
            MemoryAndDisk,
            MemoryOnly
        }

        private static readonly string Folder = Path.Combine(Path.GetTempPath(), "taltarexCovers");

        private readonly CoverStorageMode _mode;
        private readonly Dictionary<string, byte[]> _covers = new Dictionary<string, byte[]>();
        private readonly object _coversLock = new object();

        public CoverStorage()
            : this(CoverStorageMode.MemoryAndDisk)
        {
        }

        public CoverStorage(CoverStorageMode mode)
        {
            _mode = mode;
        }

        /// <summary>
        /// Returns null for an address not kept.
        /// </summary>
        internal byte[] Find(string url)
        {
            byte[] image;
            lock (_coversLock)
            {
                if (_covers.TryGetValue(url, out image))
                {
                    return image;
                }
            }

            string path = GetFilePath(url);
            if (_mode == CoverStorageMode.MemoryOnly || !File.Exists(path))
            {
                return null;
            }
            image = File.ReadAllBytes(path);
            lock (_coversLock)
            {
                _covers[url] = image;
            }
            return image;
        }

        internal void Store(string url, byte[] image)
        {
            lock (_coversLock)
            {
                if (_covers.ContainsKey(url))
                {
                    return;
                }
                _covers[url] = image;
            }

            if (_mode == CoverStorageMode.MemoryOnly)
            {
                return;
            }
            try
            {
                Directory.CreateDirectory(Folder);
                File.WriteAllBytes(GetFilePath(url), image);
            }
            catch (IOException)
            {
                // The file may be in use by another instance; the cover is still kept in memory.
            }
        }

        private static string GetFilePath(string url)
        {
            using (var md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(url));
                return Path.Combine(Folder, BitConverter.ToString(hash).Replace("-", ""));
            }
        }
    }
}
