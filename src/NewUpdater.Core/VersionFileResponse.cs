/*
 * Immutable holder for what a version-file request returned: headers, size in bytes and the start
 * of the body, as read by VersionFileDiagnostics.
 */
using System.Collections.Specialized;

namespace Caldenia.NewUpdater.Core
{
    public sealed class VersionFileResponse
    {
        public VersionFileResponse(NameValueCollection headers, long sizeInBytes, string contentStart)
        {
            Headers = headers;
            SizeInBytes = sizeInBytes;
            ContentStart = contentStart;
        }

        public NameValueCollection Headers { get; }
        public long SizeInBytes { get; }
        public string ContentStart { get; }
    }
}
