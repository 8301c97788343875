/*
 * Fetches the update manifest and downloads planned files into a staging folder, trying each
 * configured mirror under RetryPolicy. Exhausted retries become UpdateFailedException carrying the
 * last underlying error. A file is taken from its archived form when the manifest lists one and
 * that fetch succeeds; otherwise it is downloaded as a plain .part that must match the manifest
 * identity before it is moved to its final name. Progress is reported as a running byte total and,
 * optionally, as weighted per-file detail.
 */
using System;
using System.IO;
using System.Threading;

namespace Caldenia.NewUpdater.Core
{
    public sealed class InvalidManifestException : Exception
    {
        public InvalidManifestException(string message) : base(message)
        {
        }
    }

    public sealed class UpdateFetcher
    {
        private readonly UpdaterSettings settings;
        private readonly IFileTransport transport;
        private readonly ArchivedDownload archived;

        /// <summary>
        /// Defaults to Thread.Sleep; it can be replaced so retry waits are skipped or recorded.
        /// </summary>
        public Action<int> Sleep { get; set; }

        public UpdateFetcher(UpdaterSettings settings, IFileTransport transport)
        {
            this.settings = settings;
            this.transport = transport;
            archived = new ArchivedDownload(transport);
            Sleep = Thread.Sleep;
        }

        public UpdateManifest FetchManifest()
        {
            try
            {
                return RetryPolicy.ManifestCheck.Run(settings.Mirrors, FetchManifestFrom, Sleep);
            }
            catch (RetriesExhaustedException ex)
            {
                // ex.InnerException is the last attempt's error, not the policy exception.
                throw new UpdateFailedException("Guncelleme sunucusuna ulasilamadi.", ex.InnerException);
            }
        }

        public void DownloadAll(UpdatePlan plan, string stagingDirectory, Action<long> progress)
        {
            DownloadAll(plan, null, stagingDirectory, progress, null);
        }

        /// <param name="manifest">Needed to reach the archived objects; null keeps the plain path only.</param>
        public void DownloadAll(UpdatePlan plan, UpdateManifest manifest, string stagingDirectory,
            Action<long> progress, Action<FileDownloadProgress> detail = null)
        {
            long completed = 0;
            long finishedWeight = 0;
            long totalWeight = 0;
            int index = 0;
            foreach (ManifestFile file in plan.ToDownload)
            {
                // Each file weighs its size in bytes with a floor of 1,024: SizeKb 0 weighs 1,024
                // and SizeKb 5 weighs 5,120. The loop below uses the same rule for weight.
                totalWeight += Math.Max(1024L, file.SizeKb * 1024L);
            }
            foreach (var file in plan.ToDownload)
            {
                // The overall progress value is the on-disk bytes of earlier files plus this
                // file's written count.
                long before = completed;
                string target = RelativePath.Combine(stagingDirectory, file.Path);
                long weight = Math.Max(1024L, file.SizeKb * 1024L);
                index++;
                // Invoked synchronously inside DownloadOne, so it sees this file's index and the
                // finishedWeight of the files before it.
                Action<long, long, bool> fileDetail = (bytes, size, complete) => detail?.Invoke(new FileDownloadProgress(
                    file.Path, index, plan.ToDownload.Count, bytes, size, finishedWeight, weight, totalWeight, complete));
                DownloadOne(file, manifest, target, written => progress?.Invoke(before + written), fileDetail);
                // Measured from disk rather than from SizeKb, so the next file's base matches the
                // bytes actually received.
                completed += new FileInfo(target).Length;
                finishedWeight += weight;
            }
        }

        private UpdateManifest FetchManifestFrom(UpdateMirror mirror)
        {
            // Cache-busting query so no intermediary serves a stale copy of the listing.
            string url = mirror.Url + settings.ManifestName + "?t=" + DateTime.UtcNow.Ticks;
            string manifestText = transport.GetText(mirror, url);
            try
            {
                return UpdateManifest.Parse(manifestText);
            }
            catch (InvalidManifestException)
            {
                // GetText yields only a string, so no headers are available; the preview caps the
                // sample at 4,096 characters.
                var response = new VersionFileResponse(
                    new System.Collections.Specialized.NameValueCollection(),
                    manifestText.Length, Preview(manifestText));
                // Text that still looks like a version file keeps the original parse error;
                // anything else is reported as intercepted content with a diagnostic description.
                if (VersionFileDiagnostics.LooksLikeVersionFile(response.ContentStart))
                {
                    throw;
                }
                throw new InvalidVersionFileException(InterceptedContentClassifier.Classify(response),
                    VersionFileDiagnostics.Describe(url, response));
            }
        }

        private static string Preview(string text)
        {
            return text.Length <= 4096 ? text : text.Substring(0, 4096);
        }

        private void DownloadOne(ManifestFile file, UpdateManifest manifest, string target,
            Action<long> progress, Action<long, long, bool> detail)
        {
            ArchivedFile archive = null;
            // An archived fetch is possible only when a manifest was supplied and it lists this
            // path.
            bool hasArchive = manifest != null && manifest.Archives.TryGetValue(file.Path, out archive);

            try
            {
                RetryPolicy.FileDownload.Run(settings.Mirrors, mirror =>
                {
                    // Reset on each mirror attempt, so detail does not carry bytes over from a
                    // failed mirror.
                    long transferred = 0;
                    // The size follows the archive when there is one, with the same 1,024-byte
                    // floor.
                    long size = Math.Max(1024L, (hasArchive ? archive.SizeKb : file.SizeKb) * 1024L);
                    Action<long> fileProgress = bytes =>
                    {
                        transferred = bytes;
                        progress?.Invoke(bytes);
                        detail?.Invoke(bytes, size, false);
                    };
                    detail?.Invoke(0, size, false);
                    // A false return falls through to the plain download on the same mirror; an
                    // exception goes to the retry policy, which moves on to the next mirror.
                    if (hasArchive && archived.TryFetch(mirror, file, archive, target, fileProgress))
                    {
                        detail?.Invoke(transferred, size, true);
                        return true;
                    }
                    // Switching to the plain file resets the detail size and reports zero again.
                    size = Math.Max(1024L, file.SizeKb * 1024L);
                    detail?.Invoke(0, size, false);
                    DownloadPlain(mirror, file, target, fileProgress);
                    detail?.Invoke(transferred, size, true);
                    // The return value only satisfies Run's result type.
                    return true;
                }, Sleep);
            }
            catch (RetriesExhaustedException ex)
            {
                // FileDownload allows three sweeps: waits of 1,000 and 2,000 ms follow sweeps one
                // and two, and after the third DelayAfter returns null, so each mirror gets three
                // tries before this is thrown.
                throw new UpdateFailedException("Dosya indirilemedi: " + file.Path, ex.InnerException);
            }
        }

        private void DownloadPlain(UpdateMirror mirror, ManifestFile file, string target, Action<long> progress)
        {
            // The .part name keeps incomplete data out of the staged file list.
            string part = target + ".part";
            transport.Download(mirror, mirror.FileUrl(file.Path, file.Identity), part, progress);

            if (!MoveIfValid(part, target, file.Identity))
            {
                // Thrown inside the retry loop, so a mismatch counts as a failed attempt and the
                // next mirror is tried.
                throw new InvalidDataException("Indirilen dosya listeyle eslesmiyor: " + file.Path);
            }
        }

        internal static bool MoveIfValid(string part, string target, string expectedIdentity)
        {
            if (FileIdentity.OfFile(part) != expectedIdentity)
            {
                // The mismatched part is removed so no later attempt resumes onto it.
                File.Delete(part);
                return false;
            }

            if (File.Exists(target))
            {
                // File.Move does not overwrite, so an older staged copy is removed first.
                File.Delete(target);
            }
            File.Move(part, target);
            return true;
        }
    }
}
