/*
 * Compares each manifest entry's identity with the identity of the installed file and keeps the
 * entries that differ as the download plan; an empty plan means the files are current.
 */
using System;
using System.Collections.Generic;

namespace Caldenia.NewUpdater.Core {
    /// <summary>
    /// Güncelleme planı: yüklü kurulumla MD5 kimliği farklı olan dosyalar.
    /// </summary>
    public sealed class UpdatePlan {
        public UpdatePlan(IList<ManifestFile> toDownload) {
            ToDownload = toDownload;
        }

        public IList<ManifestFile> ToDownload { get; }
        public bool IsUpToDate { get { return ToDownload.Count == 0; } }

        /// <summary>
        /// Sum of the listed sizes in KB, kept in a long so that large plans cannot overflow an
        /// int.
        /// </summary>
        public long TotalKb {
            get {
                long total = 0;
                foreach (ManifestFile file in ToDownload) {
                    total += file.SizeKb;
                }
                return total;
            }
        }
    }

    public static class UpdatePlanner {
        public static UpdatePlan Plan(UpdateManifest manifest, Func<string, string> identityOf) {
            List<ManifestFile> changed = new List<ManifestFile>();
            foreach (ManifestFile file in manifest.Files) {
                // Ordinal comparison: any textual difference, including letter case, marks the
                // file for download.
                if (!string.Equals(identityOf(file.Path), file.Identity, StringComparison.Ordinal)) {
                    changed.Add(file);
                }
            }
            return new UpdatePlan(changed);
        }
    }
}
