using System;
using System.IO;

namespace Caldenia.NewUpdater.Core
{
    /// <summary>
    /// Is an observed process the one running from inside this install directory?
    /// Compares full paths, never process or window names.
    /// </summary>
    public static class InstallScope
    {
        public static bool Contains(string installDirectory, string processPath)
        {
            // A null or empty path on either side is never contained.
            if (string.IsNullOrEmpty(installDirectory) || string.IsNullOrEmpty(processPath))
            {
                return false;
            }
            // The trailing separator keeps C:\Game from matching C:\GameOld\x.exe.
            string root = Path.GetFullPath(installDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(processPath).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
    }
}
