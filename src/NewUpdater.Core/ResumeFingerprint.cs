/*
 * Keeps the HTTP validator of a partial download in a sidecar file beside it, so "a.dll.part" gets
 * "a.dll.part.etag", and a later resume can send that validator back as If-Range.
 */
using System.IO;
using System.Net;

namespace Caldenia.NewUpdater.Core
{
    public static class ResumeFingerprint
    {
        public const string Suffix = ".etag";

        public static string SidecarPath(string partPath)
        {
            return partPath + Suffix;
        }

        /// <summary>
        /// ETag when the origin sends one, otherwise Last-Modified. Null when it sends neither:
        /// then there is nothing to validate.
        /// </summary>
        public static string FromHeaders(WebHeaderCollection headers)
        {
            // ETag wins over Last-Modified; both are trimmed so surrounding whitespace is not sent
            // back to the server.
            string etag = headers[HttpResponseHeader.ETag];
            if (!string.IsNullOrEmpty(etag))
            {
                return etag.Trim();
            }

            string modified = headers[HttpResponseHeader.LastModified];
            return string.IsNullOrEmpty(modified) ? null : modified.Trim();
        }

        public static string Read(string partPath)
        {
            string sidecar = SidecarPath(partPath);
            if (!File.Exists(sidecar))
            {
                return null;
            }

            string value = File.ReadAllText(sidecar).Trim();
            // Blank sidecar contents read as no fingerprint, so no empty If-Range header is sent.
            return value.Length == 0 ? null : value;
        }

        public static void Write(string partPath, string fingerprint)
        {
            // A null fingerprint removes the old sidecar so a previous response's validator is not
            // reused.
            if (fingerprint == null)
            {
                Delete(partPath);
                return;
            }

            File.WriteAllText(SidecarPath(partPath), fingerprint);
        }

        public static void Delete(string partPath)
        {
            string sidecar = SidecarPath(partPath);
            if (File.Exists(sidecar))
            {
                File.Delete(sidecar);
            }
        }
    }
}
