/*
 * Holds updater configuration with built-in defaults, which the INI file in the client folder can
 * override. Load applies that file when it exists and then selects the release channel. FromIni
 * applies a given document only and leaves the default channel. Mirrors is rebuilt on each read by
 * passing every base mirror through UpdateChannel for the current channel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Caldenia.NewUpdater.Core {
    /// <summary>
    /// Yeni güncelleyici ayarları: istemcinin klasöründeki
    /// newupdater.ini dosyasından okunur.
    /// </summary>
    public sealed class UpdaterSettings {
        public const string FileName = "newupdater.ini";
        public const string Section = "Updater";

        /// <summary>
        /// Built-in mirror list, used only when the INI configures no non-empty Mirror entry.
        /// </summary>
        private IList<UpdateMirror> baseMirrors = new List<UpdateMirror> {
            new UpdateMirror("https://newupdater.updates.example/", null),
            new UpdateMirror("http://newupdater.updates.example/", null),
            new UpdateMirror("http://203.0.113.10/", "newupdater.updates.example")
        };

        public string ManifestName { get; private set; }
        public string LaunchExe { get; private set; }
        public string CloseProcess { get; private set; }
        public string StagingFolder { get; private set; }
        public string UpdaterMutex { get; private set; }
        public string SecondStageMutex { get; private set; }
        public int RequestTimeoutMs { get; private set; }
        public UpdaterSettings() {
            ManifestName = "version";
            LaunchExe = "Runtime\\CaldeniaClient.exe";
            CloseProcess = "CaldeniaClient";
            StagingFolder = "UpdaterNew";

            UpdaterMutex = "Global\\Caldenia_NewClientUpdater_SingleInstance";

            SecondStageMutex = "Global\\Caldenia_NewClientSecondStage_SingleInstance";

            RequestTimeoutMs = 20000;
        }
        /// <summary>
        /// Each read builds a new list, so a later SelectChannel call changes what the next read
        /// returns.
        /// </summary>
        public IList<UpdateMirror> Mirrors {
            get {
                return baseMirrors.Select(mirror => UpdateChannel.ForChannel(mirror, IsDevChannel)).ToList();
            }
        }

        public bool IsDevChannel { get; private set; }

        public static UpdaterSettings Load(string directory) {
            UpdaterSettings settings = new UpdaterSettings();
            string path = Path.Combine(directory, FileName);
            if (File.Exists(path)) {
                settings.Apply(IniDocument.Parse(File.ReadAllText(path)));
            }
            settings.SelectChannel(UpdateChannel.ReadIsDev(directory));
            return settings;
        }

        public void SelectChannel(bool isDev) {
            IsDevChannel = isDev;
        }

        /// <summary>Dosyadan okumaz; verilen INI'yi uygular.</summary>
        public static UpdaterSettings FromIni(IniDocument ini) {
            UpdaterSettings settings = new UpdaterSettings();
            settings.Apply(ini);
            return settings;
        }

        /// <summary>
        /// Example: two non-empty Mirror entries replace all built-in mirrors with those two, in
        /// file order. Empty values are skipped, and with none left the defaults stay. Other keys
        /// fall back to their current value when absent.
        /// </summary>
        private void Apply(IniDocument ini) {
            List<UpdateMirror> configured = new List<UpdateMirror>();
            foreach (KeyValuePair<string, string> entry in ini.Entries(Section)) {
                if (string.Equals(entry.Key, "Mirror", StringComparison.OrdinalIgnoreCase)
                        && entry.Value.Length > 0) {
                    configured.Add(UpdateMirror.FromLine(entry.Value));
                }
            }
            if (configured.Count > 0) {
                baseMirrors = configured;
            }

            ManifestName = ini.Value(Section, "ManifestName", ManifestName);
            LaunchExe = ini.Value(Section, "LaunchExe", LaunchExe);
            CloseProcess = ini.Value(Section, "CloseProcess", CloseProcess);
            StagingFolder = ini.Value(Section, "StagingFolder", StagingFolder);

            int timeout;
            // Only a positive integer is taken; a missing, non-numeric, zero or negative value
            // keeps the current timeout, 20000 ms unless changed.
            if (int.TryParse(ini.Value(Section, "RequestTimeoutMs", string.Empty), out timeout) && timeout > 0) {
                RequestTimeoutMs = timeout;
            }
        }
    }
}
