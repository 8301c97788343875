/*
 * Turns manifest paths into '/'-separated relative form, rejects ones that could leave the root,
 * and maps accepted ones back onto a local directory.
 */
using System.IO;

namespace Caldenia.NewUpdater.Core
{
    public static class RelativePath
    {
        /// <summary>Manifest paths use '/'.</summary>
        public static string Normalize(string path)
        {
            return (path ?? string.Empty).Trim().Replace('\\', '/').TrimStart('/');
        }

        public static bool IsSafe(string normalizedPath)
        {
            // Rejecting ':' blocks drive-qualified paths. With empty, '.' and '..' segments also
            // refused below, both 'a//b' and 'x/../y' fail.
            if (string.IsNullOrEmpty(normalizedPath) || normalizedPath.IndexOf(':') >= 0)
            {
                return false;
            }
            if (normalizedPath.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            {
                return false;
            }
            foreach (string segment in normalizedPath.Split('/'))
            {
                if (segment.Length == 0 || segment == "." || segment == "..")
                {
                    return false;
                }
            }
            return true;
        }

        public static string Combine(string rootDirectory, string normalizedPath)
        {
            return Path.Combine(rootDirectory, normalizedPath.Replace('/', Path.DirectorySeparatorChar));
        }
    }
}
