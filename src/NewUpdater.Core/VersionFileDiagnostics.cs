/*
 * Helps tell whether a fetched version file is real, and builds a one-line log description of what
 * the server actually returned. Describe joins the URL, the size, a fixed list of headers and a
 * preview of the body start. Header values and the preview pass through Sanitize, which replaces
 * control characters so the entry stays on one line.
 */
using System;
using System.Text;

namespace Caldenia.NewUpdater.Core
{
    public static class VersionFileDiagnostics
    {
        /// <summary>
        /// Only these headers are reported, in this order; absent or empty ones are skipped.
        /// </summary>
        private static readonly string[] REPORTED_HEADER_NAMES = { "Content-Type", "Content-Length", "Server", "CF-Cache-Status", "Location" };

        private const string VERSION_SECTION_HEADER = "[CaldeniaClient]";
        private const string TRUNCATION_MARKER = "...";
        private const char UNPRINTABLE_REPLACEMENT = '.';
        private const char DELETE_CHARACTER = '\u007F';
        private const char FIRST_PRINTABLE_CHARACTER = ' ';

        public const int PREVIEW_CHARACTER_LIMIT = 300;

        /// <summary>
        /// True when the text carries the version file's section header.
        /// </summary>
        public static bool LooksLikeVersionFile(string contentStart)
        {
            if (string.IsNullOrEmpty(contentStart))
            {
                return false;
            }

            // This is a substring search, so the header may appear anywhere in the text, not only
            // on the first line.
            return contentStart.IndexOf(VERSION_SECTION_HEADER, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// One log line naming what actually came back: size, selected headers and the start of the body.
        /// </summary>
        public static string Describe(string url, VersionFileResponse response)
        {
            var report = new StringBuilder("url=").Append(url);
            if (response == null)
            {
                return report.Append(" (yanit olculemedi)").ToString();
            }
            report.Append(" boyut=").Append(response.SizeInBytes).Append(" bayt");
            AppendReportedHeaders(report, response);
            report.Append(" icerik=\"").Append(BuildPreview(response.ContentStart)).Append('"');
            return report.ToString();
        }

        private static void AppendReportedHeaders(StringBuilder report, VersionFileResponse response)
        {
            if (response.Headers == null)
            {
                return;
            }
            foreach (string name in REPORTED_HEADER_NAMES)
            {
                string value = response.Headers[name];
                if (!String.IsNullOrEmpty(value))
                {
                    report.Append(' ').Append(name).Append('=').Append(Sanitize(value));
                }
            }
        }

        private static string BuildPreview(string contentStart)
        {
            if (String.IsNullOrEmpty(contentStart))
            {
                return String.Empty;
            }
            // The preview keeps at most 300 characters: a 500-character start becomes its first
            // 300 sanitized characters plus '...'.
            if (contentStart.Length <= PREVIEW_CHARACTER_LIMIT)
            {
                return Sanitize(contentStart);
            }
            return Sanitize(contentStart.Substring(0, PREVIEW_CHARACTER_LIMIT)) + TRUNCATION_MARKER;
        }

        private static string Sanitize(string text)
        {
            var builder = new StringBuilder(text.Length);
            foreach (char character in text)
            {
                // Characters below space, including CR, LF and tab, and DEL become '.'. Everything
                // above DEL, such as Turkish letters, is kept.
                bool printable = character >= FIRST_PRINTABLE_CHARACTER && character != DELETE_CHARACTER;
                builder.Append(printable ? character : UNPRINTABLE_REPLACEMENT);
            }
            return builder.ToString();
        }
    }
}
