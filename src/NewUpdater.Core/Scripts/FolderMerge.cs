using System;
using System.IO;

namespace Caldenia.NewUpdater.Core.Scripts {
    public static class FolderMerge {
        /// <summary>
        /// [RenameAndMerge] anlamı: kaynak varsa hedefe taşır; hedef zaten
        /// varsa içerikleri birleştirir ve hedefte bulunan dosyaların kaynak
        /// kopyalarını siler. Yalnız büyük/küçük harf farkı olan adlandırma
        /// ara addan geçer.
        /// </summary>
        public static void MoveOrMerge(string source, string target) {
            // A missing source is a no-op, so running the same script again after the folder was
            // already moved changes nothing.
            if (!Directory.Exists(source)) {
                return;
            }
            // This check must come before the target-exists check. On a case-insensitive file
            // system, "Maps" -> "maps" would find the target already present and merge the folder
            // into itself.
            if (IsCaseOnlyRename(source, target)) {
                // Büyük/küçük harf farkı aynı nesneyi işaret eder: kendi içine
                // merge edilemez, ama üzerine de yazılamaz — ara addan geçilir.
                RenameCaseOnly(source, target, Directory.Move);
                return;
            }
            if (!Directory.Exists(target)) {
                // The move needs the target's parent to exist. CreateDirectory builds the whole
                // chain and does nothing if the parent is already there.
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                Directory.Move(source, target);
                return;
            }
            Merge(source, target);
        }

        /// <summary>
        /// Files already in the target win: the source copy is deleted, never overwritten.
        /// Subfolders present on both sides are merged recursively, and the rest are moved whole.
        /// </summary>
        private static void Merge(string source, string target) {
            foreach (string file in Directory.GetFiles(source)) {
                string targetFile = Path.Combine(target, Path.GetFileName(file));
                if (File.Exists(targetFile)) {
                    File.Delete(file);
                } else {
                    File.Move(file, targetFile);
                }
            }

            foreach (string dir in Directory.GetDirectories(source)) {
                string targetDir = Path.Combine(target, Path.GetFileName(dir));
                if (Directory.Exists(targetDir)) {
                    Merge(dir, targetDir);
                } else {
                    Directory.Move(dir, targetDir);
                }
            }

            // The source is removed only when nothing is left in it. An empty merged subfolder is
            // removed by its own recursive call first.
            if (Directory.GetFileSystemEntries(source).Length == 0) {
                Directory.Delete(source);
            }
        }
        /// <summary>
        /// Example: "Game/Maps" vs "game/maps" gives true, while identical strings give false, so a
        /// same-name step is not treated as a rename.
        /// </summary>
        public static bool IsCaseOnlyRename(string source, string target) {
            return string.Equals(source, target, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(source, target, StringComparison.Ordinal);
        }

        /// <summary>
        /// This takes two moves through a temporary name made from the source plus a fixed suffix.
        /// If an entry already has that name, the first move fails. If only the second move fails,
        /// the item stays under the temporary name.
        /// </summary>
        public static void RenameCaseOnly(string source, string target, Action<string, string> move) {
            string temp = source + ".aefnetupd-rename";
            move(source, temp);
            move(temp, target);
        }

        /// <summary>Salt-okunur öznitelikleri sıfırlar; aksi halde klasör silme başarısız olabilir.</summary>
        public static void ClearReadOnly(string folder) {
            // GetFiles and GetDirectories return only descendants. The attributes of the given
            // folder itself are left unchanged.
            foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories)) {
                File.SetAttributes(file, FileAttributes.Normal);
            }
            foreach (string dir in Directory.GetDirectories(folder, "*", SearchOption.AllDirectories)) {
                // Setting only Directory clears ReadOnly, Hidden and System on every subfolder.
                new DirectoryInfo(dir).Attributes = FileAttributes.Directory;
            }
        }
    }
}
