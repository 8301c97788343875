/*
 * Writes a script result to a line sink in three groups, completed, refused and failed steps in
 * that order, each line tagged with its group.
 */
using System;

namespace Caldenia.NewUpdater.Core.Scripts {
    public static class ScriptLog {
        public static void Write(ScriptResult result, Action<string> write) {
            foreach (string done in result.Done) {
                write("yapildi " + done);
            }
            foreach (string refused in result.Refused) {
                write("REDDEDILDI " + refused);
            }
            foreach (string failed in result.Failed) {
                write("HATA " + failed);
            }
        }
    }
}
