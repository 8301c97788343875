using System;
using System.IO;

namespace Caldenia.NewUpdater.Core
{
    public static class EmptyFolders
    {
        /// <summary>
        /// Removes the folders above a deleted file that are now empty, nearest first,
        /// and never the install folder itself.
        /// </summary>
        public static void RemoveEmptyParents(string installDirectory, string path)
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(path));
            try
            {
                while (InstallScope.Contains(installDirectory, folder)
                    && Directory.Exists(folder)
                    && Directory.GetFileSystemEntries(folder).Length == 0)
                {
                    Directory.Delete(folder);
                    folder = Path.GetDirectoryName(folder);
                }
            }
            catch (IOException)
            {
                // A folder still in use stays; it is empty and harmless.
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
