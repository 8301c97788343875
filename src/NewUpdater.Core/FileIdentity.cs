using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Caldenia.NewUpdater.Core
{
    /// <summary>
    /// Content identity for one file, computed on this device from the bytes on disk.
    /// </summary>
    public static class FileIdentity
    {
        /// <summary>
        /// Each byte is written in decimal with no padding or separator, so a byte takes 1 to 3
        /// characters.
        /// </summary>
        public static string Of(byte[] digest)
        {
            // Three characters per byte covers the widest value, 255.
            var identity = new StringBuilder(digest.Length * 3);
            foreach (byte value in digest)
            {
                identity.Append(value);
            }
            return identity.ToString();
        }

        /// <summary>Null when the file is absent.</summary>
        public static string OfFile(string filePath)
        {
            if (!File.Exists(filePath))
            {
                return null;
            }
            // Sharing ReadWrite and Delete lets the file be hashed while another process holds it
            // open.
            using (MD5 md5 = MD5.Create())
            using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read,
                       FileShare.ReadWrite | FileShare.Delete))
            {
                return Of(md5.ComputeHash(stream));
            }
        }
    }
}
