/*
 * Decides whether a parsed script step may touch the file system, using a fixed list of protected
 * install-relative paths compared case-insensitively with '/' separators. A step's source, and for
 * moves its target, must pass RelativePath.IsSafe and must not be a protected path or lie under
 * one. A target must also not contain one. Only nested folder deletes may name a folder that holds
 * protected paths, because ScriptRunner then deletes around them.
 */
using System;
using System.Collections.Generic;

namespace Caldenia.NewUpdater.Core.Scripts {
    /// <summary>
    /// Betiğin olası işleri için sert kurallar: istemci kökü dışına çıkılmaz,
    /// güncelleyici dosyaları, ayarlar, kayıtlar, haritalar, ekran görüntüleri
    /// ve tekrar klasörleri hiçbir zaman silinmez. Reddedilen satır günlüğe
    /// geçer ve güncelleme sürer.
    /// </summary>
    public static class ScriptGuard {
        private static readonly string[] ProtectedPaths = {
            "BelsaVan.exe", "NewSecondStageUpdater.exe", "newupdater.ini",
            "newupdater.log", "update-channel.ini", "version",
            "Game/RA2MD.ini", "Game/KeyboardMD.ini", "Game/ddraw.ini", "Game/DDrawCompat.ini",
            "Game/Saved Games", "Game/Maps/Custom", "Game/Screenshots",
            "Game/Library/Saved Games", "Game/Library/Replays", "Game/Replays",
            "Game/Resources/Saved Games", "Game/Resources/Replays", "Runtime/State"
        };

        public static bool IsAllowed(ScriptStep step, out string reason) {
            // Example: DeleteFolder "Game" is refused because "Game/Maps/Custom" lies beneath it
            // and the path has no '/'. DeleteFolder "Game/Maps" passes, and the runner keeps
            // "Game/Maps/Custom".
            if (!IsPathAllowed(step.Source, IsNestedFolderDelete(step), out reason)) {
                return false;
            }
            if (step.IsMove && !IsPathAllowed(step.Target, false, out reason)) {
                return false;
            }
            reason = null;
            return true;
        }

        /// <summary>
        /// Matches the path itself or anything below it, but only at a segment boundary:
        /// "Game/Replays/a.rep" is protected, "Game/Replays2" is not.
        /// </summary>
        public static bool IsProtectedPath(string path) {
            foreach (string protectedPath in ProtectedPaths) {
                if (string.Equals(path, protectedPath, StringComparison.OrdinalIgnoreCase)
                    || path.StartsWith(protectedPath + "/", StringComparison.OrdinalIgnoreCase)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The reverse test: true when some protected path lies strictly below the folder, e.g.
        /// "Game" or "Game/Maps" for "Game/Maps/Custom".
        /// </summary>
        public static bool ContainsProtected(string folder) {
            foreach (string protectedPath in ProtectedPaths) {
                if (protectedPath.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// IndexOf &gt; 0 needs a '/' after the first character, so a top-level folder never
        /// qualifies.
        /// </summary>
        private static bool IsNestedFolderDelete(ScriptStep step) {
            return (step.Action == ScriptAction.DeleteFolder
                    || step.Action == ScriptAction.ForceDeleteFolder
                    || step.Action == ScriptAction.DeleteFolderIfEmpty)
                && step.Source.IndexOf('/') > 0;
        }

        private static bool IsPathAllowed(string path, bool mayContainProtected, out string reason) {
            reason = null;
            if (!RelativePath.IsSafe(path)) {
                reason = "guvensiz yol: " + path;
            } else if (IsProtectedPath(path) || (!mayContainProtected && ContainsProtected(path))) {
                reason = "korunan yol: " + path;
            }
            return reason == null;
        }

        public static IEnumerable<string> Protected { get { return ProtectedPaths; } }
    }
}
