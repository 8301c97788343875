using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using Caldenia.NewUpdater.Core;

namespace Caldenia.NewUpdater.SecondStage
{
    /// <summary>
    /// The client processes that run from this install folder: closed before files are
    /// replaced. Processes of the same name that run from elsewhere are left alone.
    /// </summary>
    internal sealed class ClientProcesses
    {
        private const int GentleCloseWaitMs = 5000;
        private const int KillWaitMs = 5000;
        private const int PollIntervalMs = 200;

        private readonly string installDirectory;
        private readonly string processName;
        private readonly UpdateLog log;

        public ClientProcesses(string installDirectory, string processName, UpdateLog log)
        {
            this.installDirectory = installDirectory;
            this.processName = processName;
            this.log = log;
        }

        /// <summary>
        /// Polls rather than Process.WaitForExit, which returns at once on Mono for a process
        /// that this one did not start. Nothing to wait for when the id is 0 or the process is gone.
        /// </summary>
        public static bool WaitForExit(int processId, int timeoutMs)
        {
            Stopwatch waited = Stopwatch.StartNew();
            while (IsRunning(processId))
            {
                if (waited.ElapsedMilliseconds >= timeoutMs)
                {
                    return false;
                }
                Thread.Sleep(PollIntervalMs);
            }
            return true;
        }

        public void CloseAll()
        {
            foreach (Process process in Process.GetProcessesByName(processName))
            {
                using (process)
                {
                    string path = PathOf(process);
                    if (InstallScope.Contains(installDirectory, path))
                    {
                        Close(process, path);
                    }
                }
            }
        }

        private void Close(Process process, string path)
        {
            int id = process.Id;
            log.Write("SecondStage", "Istemci kapatiliyor: " + path + " (pid " + id + ")");
            try
            {
                if (process.CloseMainWindow() && WaitForExit(id, GentleCloseWaitMs))
                {
                    log.Write("SecondStage", "Istemci kapandi (pid " + id + ")");
                    return;
                }
                process.Kill();
                log.Write("SecondStage", "Istemci zorla kapatildi (pid " + id + "): "
                    + (WaitForExit(id, KillWaitMs) ? "kapandi" : "hala calisiyor"));
            }
            catch (Exception error) when (error is InvalidOperationException || error is Win32Exception)
            {
                // Exited between the look-up and the close, or not ours to close.
                log.Write("SecondStage", "Istemci kapatilamadi (pid " + id + "): " + error.Message);
            }
        }

        private static bool IsRunning(int processId)
        {
            if (processId == 0)
            {
                return false;
            }
            try
            {
                using (Process process = Process.GetProcessById(processId))
                {
                    return !process.HasExited;
                }
            }
            catch (Exception error) when (error is ArgumentException || error is InvalidOperationException)
            {
                return false;
            }
        }

        private static string PathOf(Process process)
        {
            try
            {
                return process.MainModule.FileName;
            }
            catch (Exception error) when (error is Win32Exception || error is InvalidOperationException)
            {
                return null;
            }
        }
    }
}
