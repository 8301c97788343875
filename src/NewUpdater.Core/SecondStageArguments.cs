/*
 * Parses the second-stage command line into an existing install directory and a process id to wait
 * for, which is 0 when not given. Null means the arguments can't be used.
 */
using System.IO;

namespace Caldenia.NewUpdater.Core
{
    public sealed class SecondStageArguments
    {
        private SecondStageArguments(string installDirectory, int waitProcessId)
        {
            InstallDirectory = installDirectory;
            WaitProcessId = waitProcessId;
        }

        public string InstallDirectory { get; }
        public int WaitProcessId { get; }

        public static SecondStageArguments Parse(string[] args)
        {
            string installDirectory = null;
            int waitProcessId = 0;
            // The index + 1 bound ignores a flag with no value after it, and ++index skips the
            // value it consumed. A repeated flag overwrites the earlier one, and a non-numeric pid
            // rejects everything.
            for (int index = 0; index + 1 < args.Length; index++)
            {
                if (args[index] == "--install")
                {
                    installDirectory = args[++index];
                }
                else if (args[index] == "--wait-pid")
                {
                    if (!int.TryParse(args[++index], out waitProcessId))
                    {
                        return null;
                    }
                }
            }
            return !string.IsNullOrEmpty(installDirectory) && Directory.Exists(installDirectory) ? new SecondStageArguments(installDirectory, waitProcessId) : null;
        }
    }
}
