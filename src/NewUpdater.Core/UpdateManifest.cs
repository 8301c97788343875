/*
 * Parses the published file list into a version string, a list of file entries and archive data,
 * and keeps the original text. Parse rejects a list that has no version or no file section.
 * ParseFile checks each path for safety and splits its value into an identity and a size in
 * kilobytes. Any problem raises InvalidManifestException; no bad entry is skipped.
 */
using System.Collections.Generic;
using System.Globalization;

namespace Caldenia.NewUpdater.Core {
    /// <summary>
    /// Yeni Caldenia güncelleme listesi ("version" dosyası).
    /// Yayınlanmış listenin aynı dosyasını okur: [CaldeniaClient] Version ortak
    /// alan, [FileVersions] yol='md5,boyutKB' satırları.
    /// </summary>
    public sealed class UpdateManifest {
        public const string VersionSection = "CaldeniaClient";
        public const string FilesSection = "FileVersions";

        private UpdateManifest(string version, List<ManifestFile> files, IDictionary<string, ArchivedFile> archives, string rawText) {
            Version = version;
            Files = files;
            Archives = archives;
            RawText = rawText;
        }

        public string Version { get; }
        /// <summary>
        /// Kept verbatim so the workflow can detect a changed list by exact text comparison and can
        /// stage the same text it planned from.
        /// </summary>
        public string RawText { get; }
        public IList<ManifestFile> Files { get; }

        public IDictionary<string, ArchivedFile> Archives { get; }

        public static UpdateManifest Parse(string text) {
            IniDocument document = IniDocument.Parse(text);
            string version = document.Value(VersionSection, "Version", string.Empty);
            if (version.Length == 0 || !document.HasSection(FilesSection)) {
                throw new InvalidManifestException("Guncelleme listesi eksik: surum ya da dosya bolumu yok.");
            }

            List<ManifestFile> files = new List<ManifestFile>();
            foreach (KeyValuePair<string, string> entry in document.Entries(FilesSection)) {
                files.Add(ParseFile(entry.Key, entry.Value));
            }

            return new UpdateManifest(version, files, ArchivedFiles.Parse(document), text);
        }

        /// <summary>
        /// Example: the value "abc,15" gives identity "abc" and 15 KB, and fields after the second
        /// are ignored. An empty identity, a missing size or a non-integer size rejects the line.
        /// </summary>
        internal static ManifestFile ParseFile(string rawPath, string value) {
            string path = RelativePath.Normalize(rawPath);
            if (!RelativePath.IsSafe(path)) {
                throw new InvalidManifestException("Guncelleme listesinde guvensiz yol: " + rawPath);
            }

            string[] parts = value.Split(',');
            int sizeKb;
            if (parts.Length < 2 || parts[0].Length == 0
                    || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out sizeKb)) {
                throw new InvalidManifestException("Guncelleme listesinde bozuk satir: " + rawPath);
            }

            return new ManifestFile(path, parts[0], sizeKb);
        }
    }
}
