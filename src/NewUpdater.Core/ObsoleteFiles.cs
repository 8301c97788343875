/*
 * Works out which previously installed files the new manifest no longer lists. A fixed name set
 * and ScriptGuard's rule keep some paths out of that result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Caldenia.NewUpdater.Core.Scripts;

namespace Caldenia.NewUpdater.Core
{
    public static class ObsoleteFiles
    {
        /// <summary>
        /// Never deleted even if a manifest omitted them. Case-insensitive.
        /// </summary>
        private static readonly HashSet<string> Protected = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "BelsaVan.exe",
            "NewSecondStageUpdater.exe",
            "newupdater.ini",
            "newupdater.log",
            "update-channel.ini"
        };

        public static bool IsProtected(string normalizedPath)
        {
            // Matches the exact normalized relative path, so a protected name inside a subfolder
            // is not covered by the set.
            return Protected.Contains(normalizedPath) || ScriptGuard.IsProtectedPath(normalizedPath);
        }

        /// <summary>Installed files that no longer exist upstream, in installed (manifest) order.</summary>
        public static IList<string> Find(UpdateManifest installed, UpdateManifest next)
        {
            // The case-insensitive set means an upstream 'Data/A.pak' keeps an installed
            // 'data/a.pak'.
            HashSet<string> wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ManifestFile file in next.Files)
            {
                wanted.Add(file.Path);
            }
            List<string> obsolete = new List<string>();
            foreach (ManifestFile file in installed.Files)
            {
                if (!wanted.Contains(file.Path) && !IsProtected(file.Path))
                {
                    obsolete.Add(file.Path);
                }
            }
            return obsolete;
        }

        public static UpdateManifest TryReadInstalled(string manifestPath)
        {
            try
            {
                // Returns null both when the file is missing and when its contents fail to parse;
                // other read errors still throw.
                return File.Exists(manifestPath) ? UpdateManifest.Parse(File.ReadAllText(manifestPath)) : null;
            }
            catch (InvalidManifestException)
            {
                return null;
            }
        }
    }
}
