/*
 * Runs one update pass. It fetches the manifest and compares it with the install, runs the
 * before-update scripts, and downloads the changed files into the staging folder. It then writes
 * the after-update script and the manifest there. Run turns update, I/O and access failures into a
 * Failed outcome, while other exceptions propagate to the caller. Nothing is copied into the
 * install itself; a finished pass reports Staged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Caldenia.NewUpdater.Core.Scripts;

namespace Caldenia.NewUpdater.Core {
    /// <summary>
    /// Failed outcomes carry Error and no version; the other kinds carry the server version and no
    /// error.
    /// </summary>
    public sealed class UpdateOutcome {
        private UpdateOutcome(UpdateOutcomeKind kind, string serverVersion, Exception error) {
            Kind = kind;
            ServerVersion = serverVersion;
            Error = error;
        }

        public UpdateOutcomeKind Kind { get; }
        public string ServerVersion { get; }
        public Exception Error { get; }

        public static UpdateOutcome UpToDate(string version) {
            return new UpdateOutcome(UpdateOutcomeKind.UpToDate, version, null);
        }

        public static UpdateOutcome Staged(string version) {
            return new UpdateOutcome(UpdateOutcomeKind.Staged, version, null);
        }

        public static UpdateOutcome Failed(Exception error) {
            return new UpdateOutcome(UpdateOutcomeKind.Failed, null, error);
        }
    }

    /// <summary>
    /// Yeni güncellemecinin işi: listeyi çek, eksik/farklı dosyaları kontrol
    /// et, yalnız eksik/farklı olanları indir ve sunucu betiklerini düzenli çalıştır.
    /// </summary>
    public sealed class UpdateWorkflow {
        private const long BytesPerKb = 1024;

        private readonly UpdaterSettings settings;
        private readonly UpdateFetcher fetcher;
        private readonly IFileTransport transport;
        private readonly string installDirectory;

        public UpdateWorkflow(UpdaterSettings settings, IFileTransport transport, string installDirectory) {
            this.settings = settings;
            this.transport = transport;
            this.installDirectory = installDirectory;
            fetcher = new UpdateFetcher(settings, transport);
        }

        public string StagingDirectory {
            get { return Path.Combine(installDirectory, settings.StagingFolder); }
        }

        /// <summary>
        /// Optional sink for log lines; while it is null, messages are dropped.
        /// </summary>
        public Action<string> Log { get; set; }

        /// <summary>
        /// Write-only; the delegate is handed straight to the fetcher's Sleep.
        /// </summary>
        public Action<int> RetrySleep {
            set { fetcher.Sleep = value; }
        }

        public UpdateOutcome Run(DownloadProgress progress, Action<FileDownloadProgress> detail = null) {
            try {
                return RunAttempt(progress, detail, true);
            } catch (Exception error) when (error is UpdateFailedException
                                            || error is IOException
                                            || error is UnauthorizedAccessException) {
                return UpdateOutcome.Failed(error);
            }
        }

        /// <summary>
        /// İndirme sırasında doğrulama hatası olursa liste yeniden okunur;
        /// gerçekten değiştiyse akış yeni listeyle bir kez baştan başlar.
        /// Liste değişmediyse hata yutulmaz.
        /// </summary>
        private UpdateOutcome RunAttempt(DownloadProgress progress, Action<FileDownloadProgress> detail, bool isListRereadAllowed) {
            // isListRereadAllowed is true only on the first call, so the restart below happens at
            // most once per Run.
            UpdateManifest manifest = fetcher.FetchManifest();
            UpdatePlan plan = PlanAgainstInstall(manifest);

            // Dosyalar güncel olsa da liste sürümü farklıysa tam akış çalışır.
            if (plan.IsUpToDate && manifest.Version == InstalledVersion()) {
                StagedInstaller.RemoveStaging(StagingDirectory);
                return UpdateOutcome.UpToDate(manifest.Version);
            }

            // Scripts are fetched only when an update is needed; a fetch failure raises
            // UpdateFailedException, which Run reports as Failed.
            FetchedScripts scripts = new ScriptFetcher(settings.Mirrors, transport).Fetch();

            // If any before-update step completed, the installed files may have changed, so the
            // plan is recomputed; steps that were only refused or failed leave the plan as it is.
            if (RunScript("BeforeUpdate", scripts.Before)) {
                plan = PlanAgainstInstall(manifest);
            }

            PrepareStaging();
            // Progress is reported in bytes against an estimate built from the manifest sizes,
            // e.g. 15 KB listed gives 15360 bytes.
            long totalBytes = plan.TotalKb * BytesPerKb;
            try {
                // The restart needs three things: this is the first attempt, the failure wraps an
                // InvalidDataException, and the manifest text differs on a fresh fetch. Otherwise
                // the exception reaches Run.
                fetcher.DownloadAll(plan, manifest, StagingDirectory, downloaded => progress?.Invoke(downloaded, totalBytes), detail);
            } catch (UpdateFailedException error) when (isListRereadAllowed
                                                        && error.InnerException is InvalidDataException
                                                        && HasListChanged(manifest)) {
                Log?.Invoke("Liste indirme sirasinda degisti (yayin suruyor); yeni listeyle yeniden deneniyor.");
                // The restart repeats everything, including fetching and running the before-update
                // scripts again against the new list.
                return RunAttempt(progress, detail, false);
            }

            // The manifest is written only after every download succeeded, so its presence in
            // staging follows a completed download.
            StageScriptsAndManifest(scripts, manifest);
            return UpdateOutcome.Staged(manifest.Version);
        }

        /// <summary>
        /// Costs a second manifest download; the comparison is on the raw text, so any change at
        /// all counts.
        /// </summary>
        private bool HasListChanged(UpdateManifest manifest) {
            return !string.Equals(fetcher.FetchManifest().RawText, manifest.RawText, StringComparison.Ordinal);
        }

        /// <summary>
        /// After-update steps are saved in the legacy layout without a BOM, and only when there is
        /// at least one.
        /// </summary>
        private void StageScriptsAndManifest(FetchedScripts scripts, UpdateManifest manifest) {
            if (scripts.After.Count > 0) {
                File.WriteAllText(Path.Combine(StagingDirectory, UpdateScript.StagedAfterFileName),
                    UpdateScript.ToLegacyText(scripts.After), new System.Text.UTF8Encoding(false));
            }

            File.WriteAllText(Path.Combine(StagingDirectory, settings.ManifestName),
                manifest.RawText, new System.Text.UTF8Encoding(false));
        }

        private UpdatePlan PlanAgainstInstall(UpdateManifest manifest) {
            return UpdatePlanner.Plan(manifest, path => FileIdentity.OfFile(RelativePath.Combine(installDirectory, path)));
        }

        /// <summary>
        /// Null when TryReadInstalled yields no manifest; null never equals manifest.Version, which
        /// Parse requires to be non-empty, so the full flow runs.
        /// </summary>
        private string InstalledVersion() {
            return ObsoleteFiles.TryReadInstalled(Path.Combine(installDirectory, settings.ManifestName))?.Version;
        }

        /// <summary>
        /// Returns true only if at least one step completed; an empty list runs nothing and returns
        /// false.
        /// </summary>
        private bool RunScript(string phase, IList<ScriptStep> steps) {
            if (steps.Count == 0) {
                return false;
            }

            ScriptResult result = ScriptRunner.Run(steps, installDirectory);
            ScriptLog.Write(result, message => Log?.Invoke(phase + ": " + message));
            return result.Done.Count > 0;
        }

        /// <summary>
        /// Creates the staging folder and deletes files staged by an earlier pass, plus any old
        /// manifest and after-update script, so a new pass starts without them.
        /// </summary>
        private void PrepareStaging() {
            Directory.CreateDirectory(StagingDirectory);
            foreach (string stale in StagedInstaller.StagedFiles(StagingDirectory, settings.ManifestName)) {
                File.Delete(Path.Combine(StagingDirectory, stale));
            }

            string[] named = { settings.ManifestName, UpdateScript.StagedAfterFileName };
            foreach (string file in named) {
                string path = Path.Combine(StagingDirectory, file);
                if (File.Exists(path)) {
                    File.Delete(path);
                }
            }
        }
    }

}
