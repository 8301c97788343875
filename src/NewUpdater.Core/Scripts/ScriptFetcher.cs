/*
 * Downloads the server's update scripts and turns them into before-update and after-update step
 * lists. Fetch first asks for the unified script and parses that one text once per phase. Only
 * when it is reported missing does Fetch fall back to the two legacy files, and each of those may
 * also be missing, which gives an empty list. TryFetch walks the mirrors in order and tells "not
 * published" (null) apart from "could not download" (exception).
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace Caldenia.NewUpdater.Core.Scripts {
    /// <summary>
    /// Holds the two phase lists as given; Fetch never passes null for either.
    /// </summary>
    public sealed class FetchedScripts {
        public FetchedScripts(IList<ScriptStep> before, IList<ScriptStep> after) {
            Before = before;
            After = after;
        }

        public IList<ScriptStep> Before { get; }
        public IList<ScriptStep> After { get; }
    }

    /// <summary>
    /// Sunucu betiklerini çeker: update.ini varsa düzenli betik, yoksa geriye
    /// uyumluluk için eski preupdateexec/updateexec. Betik yoksa normal
    /// durumdur; hiçbir aynadan alınamazsa güncelleme hatası verilir.
    /// </summary>
    public sealed class ScriptFetcher {
        private readonly IList<UpdateMirror> mirrors;
        private readonly IFileTransport transport;

        public ScriptFetcher(IList<UpdateMirror> mirrors, IFileTransport transport) {
            this.mirrors = mirrors;
            this.transport = transport;
        }

        public FetchedScripts Fetch() {
            string unified = TryFetch(UpdateScript.FileName);
            if (unified != null) {
                return new FetchedScripts(UpdateScript.ParseUnified(unified, ScriptPhase.BeforeUpdate),
                    UpdateScript.ParseUnified(unified, ScriptPhase.AfterUpdate));
            }

            return new FetchedScripts(ParseLegacyOrEmpty(TryFetch(UpdateScript.LegacyBeforeFileName)),
                ParseLegacyOrEmpty(TryFetch(UpdateScript.LegacyAfterFileName)));
        }

        private static IList<ScriptStep> ParseLegacyOrEmpty(string text) {
            return text == null ? new List<ScriptStep>() : UpdateScript.ParseLegacy(text);
        }

        /// <summary>
        /// Returns the text from the first mirror that answers. A not-found reply ends the search
        /// at once with null, so later mirrors are not tried. Any other error except out-of-memory
        /// is kept and the next mirror is tried. If every mirror fails, or the mirror list is
        /// empty, the last kept error (or null) is wrapped in UpdateFailedException.
        /// </summary>
        private string TryFetch(string name) {
            // Önbellek atlatma damgası betik için de eklenir.
            Exception lastError = null;
            foreach (UpdateMirror mirror in mirrors) {
                try {
                    return transport.GetText(mirror, mirror.Url + name + "?t=" + DateTime.UtcNow.Ticks);
                } catch (Exception error) when (IsNotFound(error)) {
                    (error as WebException)?.Response?.Close();
                    return null;
                } catch (Exception error) when (!(error is OutOfMemoryException)) {
                    lastError = error;
                }
            }
            throw new UpdateFailedException("Guncelleme betigi indirilemedi: " + name, lastError);
        }

        /// <summary>
        /// A missing file and an HTTP 404 both mean the script is not published.
        /// </summary>
        public static bool IsNotFound(Exception ex) {
            HttpWebResponse response = (ex as WebException)?.Response as HttpWebResponse;
            return ex is System.IO.FileNotFoundException
                || (response != null && response.StatusCode == HttpStatusCode.NotFound);
        }
    }
}
