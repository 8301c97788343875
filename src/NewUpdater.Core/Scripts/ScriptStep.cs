/*
 * Models one script line as an action with install-relative source and target paths, and parses
 * script text into such steps. Parsing reads an INI document and walks ExecutionOrder, collecting
 * each action's section in turn. The resulting list is therefore grouped by action type in that
 * fixed order, whatever the order in the file. ToLegacyText writes steps back in the legacy
 * layout, which the workflow uses for the staged after-update file.
 */
using System.Collections.Generic;
using System.Text;

namespace Caldenia.NewUpdater.Core.Scripts {
    public sealed class ScriptStep {
        public ScriptStep(ScriptAction action, string source, string target) {
            Action = action;
            Source = source;
            Target = target;
        }

        public ScriptAction Action { get; }
        public string Source { get; }
        public string Target { get; }
        /// <summary>
        /// Only these three actions use Target; for every other step the parser sets it to an empty
        /// string.
        /// </summary>
        public bool IsMove { get { return Action == ScriptAction.Rename
                                             || Action == ScriptAction.RenameFolder
                                             || Action == ScriptAction.RenameAndMerge; } }

        public override string ToString() {
            return IsMove
                ? Action + " " + Source + " -> " + Target
                : Action + " " + Source;
        }
    }

    /// <summary>
    /// Güncelleme betikleri: düzenli update.ini (aşama önekli bölümler) ya da
    /// eski preupdateexec/updateexec. Satırlar dosyadaki sıradan bağımsız
    /// olarak işlem türüne göre sabit sırayla uygulanır.
    /// </summary>
    public static class UpdateScript {
        public const string FileName = "update.ini";
        public const string LegacyBeforeFileName = "preupdateexec";
        public const string LegacyAfterFileName = "updateexec";
        public const string StagedAfterFileName = "caldenia-after-update.ini";

        /// <summary>
        /// İşlemlerin sabit uygulama sırası: önce dosya silme ve adlandırmalar,
        /// sonra klasör silmeler, en son klasör oluşturma.
        /// </summary>
        public static readonly IList<ScriptAction> ExecutionOrder = new[] {
            ScriptAction.Delete,
            ScriptAction.Rename,
            ScriptAction.RenameFolder,
            ScriptAction.RenameAndMerge,
            ScriptAction.DeleteFolder,
            ScriptAction.ForceDeleteFolder,
            ScriptAction.DeleteFolderIfEmpty,
            ScriptAction.CreateFolder
        };

        /// <summary>
        /// Sections are named by phase and action, e.g. "BeforeUpdate.Rename"; the same text is
        /// parsed once for each phase.
        /// </summary>
        public static IList<ScriptStep> ParseUnified(string text, ScriptPhase phase) {
            return Parse(text, phase + ".");
        }

        /// <summary>
        /// Legacy files carry no prefix, so their sections are the bare action names, such as
        /// "Rename".
        /// </summary>
        public static IList<ScriptStep> ParseLegacy(string text) {
            return Parse(text, string.Empty);
        }

        /// <summary>Adımların eski biçimdeki metni.</summary>
        public static string ToLegacyText(IEnumerable<ScriptStep> steps) {
            StringBuilder text = new StringBuilder();
            foreach (ScriptStep step in steps) {
                text.Append('[').Append(step.Action).Append("]\r\n")
                    .Append(step.Source).Append('=').Append(step.Target).Append("\r\n");
            }
            return text.ToString();
        }

        /// <summary>
        /// Within one action, steps come in the order IniDocument.Entries yields them; sections
        /// whose names match no action are ignored.
        /// </summary>
        private static IList<ScriptStep> Parse(string text, string sectionPrefix) {
            IniDocument ini = IniDocument.Parse(text);
            List<ScriptStep> steps = new List<ScriptStep>();
            foreach (ScriptAction action in ExecutionOrder) {
                foreach (KeyValuePair<string, string> entry in ini.Entries(sectionPrefix + action)) {
                    steps.Add(ToStep(action, entry));
                }
            }
            return steps;
        }

        private static ScriptStep ToStep(ScriptAction action, KeyValuePair<string, string> entry) {
            // The trailing '/' is trimmed after normalizing, so ScriptGuard's '/'-based prefix
            // checks see "Game/Maps" and not "Game/Maps/".
            string source = RelativePath.Normalize(entry.Key).TrimEnd('/');
            string target = action == ScriptAction.Rename || action == ScriptAction.RenameFolder
                || action == ScriptAction.RenameAndMerge
                ? RelativePath.Normalize(entry.Value).TrimEnd('/')
                : string.Empty;
            return new ScriptStep(action, source, target);
        }
    }
}
