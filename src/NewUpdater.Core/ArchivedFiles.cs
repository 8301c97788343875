using System;
using System.Collections.Generic;

namespace Caldenia.NewUpdater.Core {
    /// <summary>Bir dosyanın sunucudaki sıkıştırılmış (.lzma) nesnesi: kimliği ve boyutu.</summary>
    public sealed class ArchivedFile {
        public ArchivedFile(string identity, int sizeKb) {
            Identity = identity;
            SizeKb = sizeKb;
        }

        public string Identity { get; }
        public int SizeKb { get; }
    }

    /// <summary>
    /// [ArchivedFiles] bölümü: [FileVersions] gibi yol='md5,boyutKB' satırları,
    /// ama kimlik ve boyut arşivlenmiş nesnenindir.
    /// </summary>
    public static class ArchivedFiles {
        public const string Section = "ArchivedFiles";

        public static IDictionary<string, ArchivedFile> Parse(IniDocument document) {
            Dictionary<string, ArchivedFile> archives = new Dictionary<string, ArchivedFile>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, string> entry in document.Entries(Section)) {
                ManifestFile file = UpdateManifest.ParseFile(entry.Key, entry.Value);
                archives[file.Path] = new ArchivedFile(file.Identity, file.SizeKb);
            }
            return archives;
        }
    }
}
