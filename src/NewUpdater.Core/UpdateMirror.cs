/*
 * Holds a download server's base URL, forced to end in '/', and an optional Host header, where
 * empty means none.
 */
using System;
using System.Linq;

namespace Caldenia.NewUpdater.Core {
    /// <summary>Güncelleme aynası: temel adres ve isteğe bağlı Host başlığı.</summary>
    public sealed class UpdateMirror {
        public UpdateMirror(string url, string hostHeader) {
            Url = url.EndsWith("/", StringComparison.Ordinal) ? url : url + "/";
            HostHeader = string.IsNullOrEmpty(hostHeader) ? null : hostHeader;
        }

        public string Url { get; }
        public string HostHeader { get; }

        /// <summary>"adres@host" satırı: son '@' sonrası Host başlığıdır.</summary>
        public static UpdateMirror FromLine(string line) {
            string trimmed = (line ?? string.Empty).Trim();
            // Splits at the last '@'; with no '@', or one at the very start, the whole line is the
            // URL.
            int at = trimmed.LastIndexOf('@');
            if (at <= 0) {
                return new UpdateMirror(trimmed, null);
            }
            return new UpdateMirror(trimmed.Substring(0, at), trimmed.Substring(at + 1));
        }

        /// <summary>
        /// Escapes each segment separately so '/' survives: "Game/My Map.map" with key "k1" gives
        /// Url + "Game/My%20Map.map?v=k1".
        /// </summary>
        public string FileUrl(string normalizedPath, string cacheKey) {
            string escaped = string.Join("/", normalizedPath.Split('/').Select(Uri.EscapeDataString));
            return Url + escaped + (string.IsNullOrEmpty(cacheKey) ? string.Empty : "?v=" + Uri.EscapeDataString(cacheKey));
        }
    }
}
