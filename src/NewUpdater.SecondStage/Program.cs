using System;
using System.Threading;
using Caldenia.NewUpdater.Core;
using Caldenia.NewUpdater.Core.Scripts;

namespace Caldenia.NewUpdater.SecondStage
{
    // Waits for the calling process to exit, closes the client, applies the staged update,
    // logs the after-update script results, and relaunches the client.
    internal static class Program
    {
        private const int UpdaterExitWaitMs = 30000;
        private const int CopyAttempts = 10;
        private const int CopyRetryDelayMs = 500;

        [STAThread]
        private static int Main(string[] args)
        {
            SecondStageArguments arguments = SecondStageArguments.Parse(args);
            if (arguments == null) return 2;

            UpdaterSettings settings = UpdaterSettings.Load(arguments.InstallDirectory);
            bool acquired;
            using (new Mutex(true, settings.SecondStageMutex, out acquired))
            {
                if (!acquired) return 3;
                return Run(arguments, settings, new UpdateLog(arguments.InstallDirectory));
            }
        }

        private static int Run(SecondStageArguments arguments, UpdaterSettings settings, UpdateLog log)
        {
            ClientProcesses.WaitForExit(arguments.WaitProcessId, UpdaterExitWaitMs);
            new ClientProcesses(arguments.InstallDirectory, settings.CloseProcess, log).CloseAll();

            bool installed = TryInstall(arguments.InstallDirectory, settings, log);

            new ProcessLauncher(arguments.InstallDirectory, log).Start(settings.LaunchExe, null);
            return installed ? 0 : 1;
        }

        private static bool TryInstall(string installDirectory, UpdaterSettings settings, UpdateLog log)
        {
            string stagingRoot = System.IO.Path.Combine(installDirectory, settings.StagingFolder);
            try
            {
                InstallResult result = new StagedInstaller(CopyAttempts, CopyRetryDelayMs)
                    .Install(stagingRoot, installDirectory, settings.ManifestName);

                log.Write("SecondStage", "Kuruldu: " + result.InstalledCount + " dosya, kaldirilan: " + result.RemovedFiles.Count);
                if (result.FailedRemovals.Count > 0)
                    log.Write("SecondStage", "Silinemeyen eski dosyalar: " + string.Join(", ", result.FailedRemovals));

                ScriptLog.Write(result.AfterScript, message => log.Write("AfterUpdate", message));
                return true;
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException)
            {
                log.Write("SecondStage", "Kurulum basarisiz (gecici klasor korundu): " + ex);
                return false;
            }
        }
    }
}
