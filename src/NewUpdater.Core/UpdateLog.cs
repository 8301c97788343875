using System;
using System.IO;

namespace Caldenia.NewUpdater.Core
{
    /// <summary>
    /// The updater never shows a console window (WinExe), so a failure that closes the window
    /// leaves the player nothing to look at and this file is the only record of what happened.
    /// </summary>
    public sealed class UpdateLog
    {
        public const string FileName = "newupdater.log";
        /// <summary>
        /// 512 KB cap. It is checked before each append, so the file can exceed it by one entry.
        /// </summary>
        private const long MaxBytes = 512 * 1024;

        private readonly string path;

        public UpdateLog(string directory)
        {
            path = Path.Combine(directory, FileName);
        }

        public void Write(string source, string message)
        {
            try
            {
                // An oversized log is deleted rather than trimmed, so all older entries are lost
                // at once.
                if (File.Exists(path) && new FileInfo(path).Length > MaxBytes)
                {
                    File.Delete(path);
                }
                // Timestamps are UTC in the sortable "u" form.
                File.AppendAllText(path, DateTime.UtcNow.ToString("u") + " [" + source + "] " + message + Environment.NewLine);
            }
            catch (IOException)
            {
                // Nothing better to do than proceed without a log entry.
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
