using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Caldenia.NewUpdater.Core
{
    /// <summary>A shortcut as seen on disk: its path and where it points.</summary>
    public sealed class ShortcutInfo
    {
        public ShortcutInfo(string path, string target)
        {
            Path = path;
            // A null target becomes empty, so IsSamePath can check Length without a null check.
            Target = target ?? string.Empty;
        }

        public string Path { get; }
        public string Target { get; }
    }

    public sealed class ShortcutRepairPlan
    {
        public ShortcutRepairPlan(IList<string> toRepoint, bool shouldCreate)
        {
            ToRepoint = toRepoint;
            ShouldCreate = shouldCreate;
        }

        /// <summary>Shortcuts still aimed at the legacy launcher, to be re-aimed.</summary>
        public IList<string> ToRepoint { get; }

        /// <summary>True when no shortcut refers to either launcher.</summary>
        public bool ShouldCreate { get; }

        /// <summary>
        /// Once a launcher-era shortcut has been repointed, <c>Caldenia.exe</c> is
        /// orphaned and a second copy of the program sitting on disk.
        /// </summary>
        public bool ShouldDeleteLegacyLauncher => true;
    }

    /// <summary>
    /// Decides how to keep the desktop shortcut pointed at a real program.
    /// Shortcuts aimed at the legacy launcher are re-aimed at <c>CaldeniaClient.exe</c>.
    /// </summary>
    public static class ShortcutRepair
    {
        public const string LegacyLauncherExe = "Caldenia.exe";
        public const string ClientLauncherExe = "CaldeniaClient.exe";
        public const string ShortcutName = "Caldenia";

        public static ShortcutRepairPlan Plan(string installDirectory, IEnumerable<ShortcutInfo> shortcuts)
        {
            string legacy = Path.Combine(installDirectory, LegacyLauncherExe);
            string launcher = Path.Combine(installDirectory, ClientLauncherExe);
            // The shortcuts are materialised once because the sequence is enumerated twice below.
            List<ShortcutInfo> all = shortcuts.ToList();

            List<string> stale = all.Where(shortcut => IsSamePath(shortcut.Target, legacy))
                .Select(shortcut => shortcut.Path)
                .ToList();
            bool alreadyCurrent = all.Any(shortcut => IsSamePath(shortcut.Target, launcher));

            // Create only when nothing points at either launcher. A stale shortcut is re-aimed
            // instead, so the desktop never gets a second one.
            return new ShortcutRepairPlan(stale, shouldCreate: stale.Count == 0 && !alreadyCurrent);
        }

        private static bool IsSamePath(string first, string second)
        {
            // An empty target never matches, whatever the install directory.
            if (first.Length == 0)
            {
                return false;
            }
            // Case is ignored because Windows paths are case-insensitive.
            return string.Equals(Normalize(first), Normalize(second), StringComparison.OrdinalIgnoreCase);
        }

        private static string Normalize(string path)
        {
            try
            {
                // Resolves relative parts and drops trailing separators, so "C:\Games\" and
                // "C:\Games" compare equal.
                return Path.GetFullPath(path).TrimEnd('\\', '/');
            }
            catch (ArgumentException)
            {
                return path;
            }
            catch (NotSupportedException)
            {
                return path;
            }
        }
    }
}
