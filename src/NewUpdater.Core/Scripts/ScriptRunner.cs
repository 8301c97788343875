/*
 * Applies script steps to the install directory and records what happened to each one. Run screens
 * every step through ScriptGuard, applies the allowed ones through Apply, and files each step
 * under Done, Refused or Failed. Only I/O and access errors are caught, so a step that fails that
 * way does not stop later ones. A folder delete that covers protected paths turns into a recursive
 * walk that removes everything except those paths.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Caldenia.NewUpdater.Core.Scripts {
    /// <summary>
    /// Entries are ScriptStep.ToString texts; for Refused and Failed, the refusal reason or the
    /// exception message is appended in parentheses.
    /// </summary>
    public sealed class ScriptResult {
        public IList<string> Done { get; } = new List<string>();
        public IList<string> Refused { get; } = new List<string>();
        public IList<string> Failed { get; } = new List<string>();
    }

    public static class ScriptRunner {
        /// <summary>Her satır koruma kuralından geçer; biri patlarsa diğerleri sürer.</summary>
        public static ScriptResult Run(IEnumerable<ScriptStep> steps, string installDirectory) {
            ScriptResult result = new ScriptResult();
            foreach (ScriptStep step in steps) {
                string refusal;
                if (!ScriptGuard.IsAllowed(step, out refusal)) {
                    result.Refused.Add(step + " (" + refusal + ")");
                    continue;
                }

                try {
                    Apply(step, installDirectory);
                    result.Done.Add(step.ToString());
                } catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) {
                    result.Failed.Add(step + " (" + error.Message + ")");
                }
            }
            return result;
        }

        /// <summary>
        /// Step paths are joined with the install directory only here, and a target is resolved
        /// only for move actions. An action not listed in the switch does nothing but is still
        /// recorded as done.
        /// </summary>
        private static void Apply(ScriptStep step, string installDirectory) {
            string source = RelativePath.Combine(installDirectory, step.Source);
            string target = step.IsMove ? RelativePath.Combine(installDirectory, step.Target) : null;

            switch (step.Action) {
                case ScriptAction.Delete:
                    DeleteFile(source);
                    break;
                case ScriptAction.Rename:
                    MoveFile(source, target);
                    break;
                case ScriptAction.RenameFolder:
                    MoveFolder(source, target);
                    break;
                case ScriptAction.RenameAndMerge:
                    FolderMerge.MoveOrMerge(source, target);
                    break;
                case ScriptAction.DeleteFolder:
                    DeleteFolder(source, step.Source, false);
                    break;
                case ScriptAction.ForceDeleteFolder:
                    DeleteFolder(source, step.Source, true);
                    break;
                case ScriptAction.DeleteFolderIfEmpty:
                    DeleteFolderIfEmpty(source, step.Source);
                    break;
                case ScriptAction.CreateFolder:
                    Directory.CreateDirectory(source);
                    break;
            }
        }

        private static void DeleteFile(string path) {
            if (File.Exists(path)) {
                File.Delete(path);
            }
        }

        /// <summary>
        /// A missing source is skipped without error. A case-only rename goes through a temporary
        /// name. Otherwise the target's parent is created and any existing target file is deleted,
        /// so the move overwrites it.
        /// </summary>
        private static void MoveFile(string source, string target) {
            if (!File.Exists(source)) {
                return;
            }
            if (FolderMerge.IsCaseOnlyRename(source, target)) {
                FolderMerge.RenameCaseOnly(source, target, File.Move);
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            if (File.Exists(target)) {
                File.Delete(target);
            }
            File.Move(source, target);
        }

        /// <summary>
        /// Unlike RenameAndMerge this does not merge: if the target folder exists, Directory.Move
        /// throws an IOException and Run records the step as failed.
        /// </summary>
        private static void MoveFolder(string source, string target) {
            if (!Directory.Exists(source)) {
                return;
            }
            if (FolderMerge.IsCaseOnlyRename(source, target)) {
                FolderMerge.RenameCaseOnly(source, target, Directory.Move);
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            Directory.Move(source, target);
        }

        /// <summary>
        /// relative is the install-relative form of path; it is needed to test protection at each
        /// level.
        /// </summary>
        private static void DeleteFolder(string path, string relative, bool clearReadOnly) {
            if (!Directory.Exists(path)) {
                return;
            }
            // Any protected path below this folder forces the selective walk instead of a
            // recursive delete.
            if (ScriptGuard.ContainsProtected(relative)) {
                DeletePreserving(path, relative, clearReadOnly);
                return;
            }
            if (clearReadOnly) {
                FolderMerge.ClearReadOnly(path);
            }
            Directory.Delete(path, true);
        }

        /// <summary>
        /// Deletes unprotected files, recurses into unprotected subfolders through DeleteFolder,
        /// and removes the folder itself only if nothing is left. Example: deleting "Game/Maps"
        /// while "Game/Maps/Custom" exists removes the other maps and subfolders but leaves
        /// "Game/Maps" holding only "Custom".
        /// </summary>
        private static void DeletePreserving(string directory, string relative, bool clearReadOnly) {
            foreach (string file in Directory.GetFiles(directory)) {
                if (ScriptGuard.IsProtectedPath(relative + "/" + Path.GetFileName(file))) {
                    continue;
                }
                if (clearReadOnly) {
                    File.SetAttributes(file, FileAttributes.Normal);
                }
                File.Delete(file);
            }

            foreach (string dir in Directory.GetDirectories(directory)) {
                string childRelative = relative + "/" + Path.GetFileName(dir);
                if (!ScriptGuard.IsProtectedPath(childRelative)) {
                    DeleteFolder(dir, childRelative, clearReadOnly);
                }
            }

            if (Directory.GetFileSystemEntries(directory).Length == 0) {
                Directory.Delete(directory);
            }
        }

        /// <summary>
        /// Only files count here: a tree that holds nothing but empty subfolders is deleted, while
        /// a single file anywhere below keeps it.
        /// </summary>
        private static void DeleteFolderIfEmpty(string path, string relative) {
            if (Directory.Exists(path) && Directory.GetFiles(path, "*", SearchOption.AllDirectories).Length == 0) {
                DeleteFolder(path, relative, false);
            }
        }
    }
}
