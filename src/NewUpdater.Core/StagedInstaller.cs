using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Caldenia.NewUpdater.Core.Scripts;

namespace Caldenia.NewUpdater.Core
{
    public sealed class InstallResult
    {
        /// <summary>Files copied out of staging, for the one-time result lines.</summary>
        public int InstalledCount { get; internal set; }

        /// <summary>Relative paths of obsolete files that were deleted or renamed aside to be cleaned later.</summary>
        public IList<string> RemovedFiles { get; } = new List<string>();

        /// <summary>Obsolete files that could not be removed in place even after retirement.</summary>
        public IList<string> FailedRemovals { get; } = new List<string>();

        /// <summary>Declarative post-install operations.</summary>
        public ScriptResult AfterScript { get; internal set; } = new ScriptResult();
    }

    public sealed class StagedInstaller
    {
        private readonly int attempts;
        private readonly int retryDelayMs;

        public StagedInstaller(int attempts, int retryDelayMs)
        {
            this.attempts = attempts;
            this.retryDelayMs = retryDelayMs;
        }

        // Manifest last: new files are present before it advances, so a crash part way leaves
        // the old manifest in place and the next run resumes the download.
        public InstallResult Install(string stagingDirectory, string installDirectory, string manifestName)
        {
            var result = new InstallResult();
            RemoveOldLeftovers(installDirectory);

            List<string> staged = StagedFiles(stagingDirectory, manifestName);
            foreach (string rel in staged)
            {
                Place(Path.Combine(stagingDirectory, rel), Path.Combine(installDirectory, rel));
            }
            result.InstalledCount = staged.Count;

            string stagedManifest = Path.Combine(stagingDirectory, manifestName);
            string installedManifest = Path.Combine(installDirectory, manifestName);
            if (File.Exists(stagedManifest))
            {
                // Read before the new manifest replaces the old one: afterwards the old list is gone.
                RemoveObsolete(installedManifest, stagedManifest, installDirectory, result);
                // Ordered ops first; only then update the manifest, so a failed script step
                // leaves the manifest untouched and the next run re-checks files authoritatively.
                result.AfterScript = RunAfterScript(stagingDirectory, installDirectory);
                Place(stagedManifest, installedManifest);
            }

            RemoveStaging(stagingDirectory);
            return result;
        }

        /// <summary>Everything under staging that must be placed: not the manifest, not partial downloads.</summary>
        public static List<string> StagedFiles(string stagingDirectory, string manifestName)
        {
            var result = new List<string>();
            if (!Directory.Exists(stagingDirectory))
            {
                return result;
            }

            string root = Path.GetFullPath(stagingDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (string file in Directory.GetFiles(stagingDirectory, "*", SearchOption.AllDirectories))
            {
                string rel = Path.GetFullPath(file).Substring(root.Length);
                bool isManifest = rel.Equals(manifestName, StringComparison.OrdinalIgnoreCase);
                bool isPartial = rel.EndsWith(".part", StringComparison.OrdinalIgnoreCase)
                    || rel.EndsWith(".part" + ResumeFingerprint.Suffix, StringComparison.OrdinalIgnoreCase);
                bool isAfterScript = rel.Equals(UpdateScript.StagedAfterFileName, StringComparison.OrdinalIgnoreCase);
                if (!isManifest && !isPartial && !isAfterScript)
                {
                    result.Add(rel);
                }
            }
            return result;
        }

        public static void RemoveStaging(string stagingDirectory)
        {
            try
            {
                if (Directory.Exists(stagingDirectory))
                {
                    Directory.Delete(stagingDirectory, recursive: true);
                }
            }
            catch (IOException)
            {
                // Next run reuses or replaces staging.
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        private static ScriptResult RunAfterScript(string stagingDirectory, string installDirectory)
        {
            string script = Path.Combine(stagingDirectory, UpdateScript.StagedAfterFileName);
            if (!File.Exists(script))
            {
                return new ScriptResult();
            }
            return ScriptRunner.Run(UpdateScript.ParseLegacy(File.ReadAllText(script)), installDirectory);
        }

        private static void RemoveObsolete(string installedManifest, string stagedManifest, string installDirectory, InstallResult result)
        {
            UpdateManifest installed = ObsoleteFiles.TryReadInstalled(installedManifest);
            if (installed == null)
            {
                return;
            }

            UpdateManifest current = UpdateManifest.Parse(File.ReadAllText(stagedManifest));
            foreach (string rel in ObsoleteFiles.Find(installed, current))
            {
                string path = RelativePath.Combine(installDirectory, rel);
                if (TryDelete(path))
                {
                    result.RemovedFiles.Add(rel);
                    EmptyFolders.RemoveEmptyParents(installDirectory, path);
                }
                else if (TryRetire(path))
                {
                    // Locked: moved out of the way under the old suffix, swept on next start.
                    result.RemovedFiles.Add(rel);
                }
                else
                {
                    result.FailedRemovals.Add(rel);
                }
            }
        }

        /// <summary>
        /// Renames a file a running process holds open out of the way.
        /// Reported as removed, not deferred: the next start sweeps the retired copies.
        /// </summary>
        private static bool TryRetire(string path)
        {
            try
            {
                string retired = path + OldSuffix;
                if (File.Exists(retired))
                {
                    File.Delete(retired);
                }
                File.Move(path, retired);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        private static bool TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        public const string OldSuffix = ".aefnetupd-old";

        private void Place(string source, string target)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target));

            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    File.Copy(source, target, overwrite: true);
                    return;
                }
                catch (IOException) when (attempt < attempts)
                {
                    Thread.Sleep(retryDelayMs);
                }
                catch (IOException)
                {
                    ReplaceInUse(source, target);
                    return;
                }
            }
        }

        /// <summary>
        /// Windows replaces a file a running program still has open by renaming it aside
        /// and dropping the new file under the old name. Takes effect on next restart.
        /// </summary>
        private static void ReplaceInUse(string source, string target)
        {
            string old = target + OldSuffix;
            if (File.Exists(old))
            {
                File.Delete(old);
            }

            File.Move(target, old);
            File.Copy(source, target, overwrite: true);
        }

        private static void RemoveOldLeftovers(string installDirectory)
        {
            if (!Directory.Exists(installDirectory))
            {
                return;
            }

            // Only safe at startup, before anything has run from the install folder.
            foreach (string leftover in Directory.GetFiles(installDirectory, "*" + OldSuffix, SearchOption.AllDirectories))
            {
                TryDelete(leftover);
            }
        }
    }
}
