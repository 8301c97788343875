/*
 * Downloads a URL into a partial file with HttpWebRequest, resuming from the bytes already on
 * disk. Download measures the existing part, and CreateRequest adds a Range plus, when a sidecar
 * fingerprint exists, an If-Range validator. The response status then picks append or overwrite,
 * the new validator is saved beside the part, and ReceiveWithWatchdog streams the body while a
 * StallWatchdog aborts the request after a silent interval. The sidecar is removed only after the
 * body is fully read, so an interrupted transfer keeps both the part and its validator for the
 * next call.
 */
using System;
using System.IO;
using System.Net;

namespace Caldenia.NewUpdater.Core
{
    public sealed class ResumableDownloader
    {
        /// <summary>
        /// 64 KiB per read; each read that returns data gives one progress report and one watchdog
        /// touch.
        /// </summary>
        private const int BufferSize = 64 * 1024;

        private readonly TransferTimeouts timeouts;

        public ResumableDownloader(TransferTimeouts timeouts)
        {
            this.timeouts = timeouts;
        }

        /// <summary>
        /// Kept so existing callers and tests don't all have to know about
        /// <see cref="TransferTimeouts"/>.
        /// </summary>
        public ResumableDownloader(int connectTimeoutMs)
            : this(TransferTimeouts.WithConnect(connectTimeoutMs))
        {
        }

        public void Download(UpdateMirror mirror, string url, string partPath, Action<long> progress)
        {
            // A missing part counts as zero bytes, which sends a plain request with no range.
            long existing = File.Exists(partPath) ? new FileInfo(partPath).Length : 0;
            HttpWebRequest request = CreateRequest(mirror, url, partPath, existing);

            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    // Only the Append outcome makes Write keep the existing bytes; any other
                    // outcome recreates the file from zero.
                    ResumeAction action = ResumeDecision.For((int)response.StatusCode, existing);
                    // The part's folder may not exist on a first attempt, and both the sidecar
                    // write and the FileStream need it.
                    Directory.CreateDirectory(Path.GetDirectoryName(partPath));
                    // Written before the body so an interrupted read leaves the validator of the
                    // response those bytes came from; a null fingerprint deletes any older sidecar
                    // instead.
                    ResumeFingerprint.Write(partPath, ResumeFingerprint.FromHeaders(response.Headers));
                    ReceiveWithWatchdog(request, response, partPath, action, existing, progress);
                }
            }
            catch (WebException ex)
            {
                // An error status still carries a response, and with a range request the decision
                // may judge that the part already holds the whole file.
                var response = ex.Response as HttpWebResponse;
                if (response != null
                    && ResumeDecision.For((int)response.StatusCode, existing) == ResumeAction.AlreadyComplete)
                {
                    // Closed here because this response is not inside any using block.
                    response.Close();
                    if (progress != null)
                    {
                        // Reports the existing length as the final byte count, as if the transfer
                        // had just finished.
                        progress(existing);
                    }
                    return;
                }
                // Any other failure, including timeouts with no response, reaches the caller with
                // the part left on disk.
                throw;
            }
        }

        private HttpWebRequest CreateRequest(UpdateMirror mirror, string url, string partPath, long existing)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            if (mirror.HostHeader != null)
            {
                request.Host = mirror.HostHeader;
            }
            // Bounds the wait for GetResponse; per-read waits are bounded separately below.
            request.Timeout = timeouts.ConnectMs;
            // Framework default is 5 minutes; a read stall must be
            // detected, not waited off. The watchdog aborts the read below.
            request.ReadWriteTimeout = timeouts.ReadMs;
            request.UserAgent = "BelsaVan";
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

            if (existing > 0)
            {
                // Asks for everything from the existing length on; a 1,000-byte part sends Range:
                // bytes=1000-.
                request.AddRange(existing);
                string stamp = ResumeFingerprint.Read(partPath);
                if (stamp != null)
                {
                    // Under HTTP If-Range, a matching validator gets the requested range and a
                    // changed resource gets the full body, so changed content is sent whole
                    // instead of being appended to old bytes.
                    request.Headers[HttpRequestHeader.IfRange] = stamp;
                }
            }

            return request;
        }

        /// <summary>
        /// Reads until done, and aborts the transfer if nothing arrives for
        /// <see cref="TransferTimeouts.StallMs"/>.
        /// </summary>
        private void ReceiveWithWatchdog(HttpWebRequest request, HttpWebResponse response, string partPath,
            ResumeAction action, long existing, Action<long> progress)
        {
            // Aborting the request makes the blocked stream read throw, which ends Write.
            using (var watchdog = new StallWatchdog(timeouts.StallMs, request.Abort))
            {
                try
                {
                    Write(response, partPath, action, existing, written =>
                    {
                        // Each received chunk resets the idle clock, so only silence counts toward
                        // the stall, not total duration.
                        watchdog.Touch();
                        if (progress != null)
                        {
                            progress(written);
                        }
                    });
                }
                catch (Exception exception) when (watchdog.HasStalled && (exception is WebException || exception is IOException))
                {
                    // Only WebException or IOException raised after the watchdog fired become a
                    // stall error; other read failures pass through unchanged.
                    throw new DownloadStalledException(request.RequestUri.ToString(), timeouts.StallMs, exception);
                }
            }
            // Reached only when the body was read without an exception; the completed part no
            // longer needs a validator.
            ResumeFingerprint.Delete(partPath);
        }

        private static void Write(HttpWebResponse response, string partPath, ResumeAction action,
            long existing, Action<long> progress)
        {
            FileMode mode = action == ResumeAction.Append ? FileMode.Append : FileMode.Create;
            // Progress counts the whole file: appending to a 1,000-byte part, a first 65,536-byte
            // read reports 66,536.
            long written = action == ResumeAction.Append ? existing : 0;

            using (Stream stream = response.GetResponseStream())
            using (var file = new FileStream(partPath, mode, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[BufferSize];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    file.Write(buffer, 0, read);
                    written += read;
                    // Never null here, because ReceiveWithWatchdog always passes its own lambda.
                    progress(written);
                }
            }
        }
    }
}
