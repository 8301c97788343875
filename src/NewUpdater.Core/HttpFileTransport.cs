/*
 * Implements IFileTransport: GetText fetches a small text body directly, and Download hands off to
 * a ResumableDownloader built from the same timeouts.
 */
using System.IO;
using System.Net;
using System.Text;
using System;

namespace Caldenia.NewUpdater.Core
{
    public sealed class HttpFileTransport : IFileTransport
    {
        private readonly TransferTimeouts timeouts;
        private readonly ResumableDownloader downloader;

        public HttpFileTransport(TransferTimeouts timeouts)
        {
            this.timeouts = timeouts;
            this.downloader = new ResumableDownloader(timeouts);
        }

        public HttpFileTransport(int connectTimeoutMs)
            : this(TransferTimeouts.WithConnect(connectTimeoutMs))
        {
        }

        public string GetText(UpdateMirror mirror, string url)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            if (mirror.HostHeader != null)
            {
                // Overriding Host sends the request to the URL's address while naming a different
                // virtual host; null keeps the URL's own host.
                request.Host = mirror.HostHeader;
            }
            request.Timeout = timeouts.ConnectMs;
            request.ReadWriteTimeout = timeouts.ReadMs;
            request.UserAgent = "BelsaVan";
            // A non-success status surfaces as a WebException from GetResponse. The body is always
            // decoded as UTF-8, whatever charset the server declares.
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        public void Download(UpdateMirror mirror, string url, string partPath, Action<long> progress)
        {
            downloader.Download(mirror, url, partPath, progress);
        }
    }

}
