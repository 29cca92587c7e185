using System.IO;

namespace taltarex.Tools
{
    public static class FileNameExtensions
    {
        /// <summary>
        /// Replaces each character that a file name may not hold with '_', so "AC/DC - Back" gives
        /// "AC_DC - Back".
        /// </summary>
        public static string ValidateFileName(this string fileName)
        {
            foreach (char invalid in Path.GetInvalidFileNameChars())
            {
                fileName = fileName.Replace(invalid, '_');
            }
            return fileName;
        }
    }
}
