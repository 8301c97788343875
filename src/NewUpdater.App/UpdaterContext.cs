using System.Diagnostics;
using System.IO;
using Caldenia.NewUpdater.Core;

namespace Caldenia.NewUpdater.App
{
  /// <summary>What the window works with: settings, the update workflow, the launcher and the log.</summary>
  internal sealed class UpdaterContext
  {
    public const string SecondStageExe = "NewSecondStageUpdater.exe";

    public UpdaterContext(string installDirectory, UpdaterSettings settings, UpdateLog log)
    {
      InstallDirectory = installDirectory;
      Settings = settings;
      Log = log;
      Workflow = new UpdateWorkflow(settings, new HttpFileTransport(settings.RequestTimeoutMs), installDirectory)
      {
        Log = message => log.Write("Updater", message)
      };
      Launcher = new ProcessLauncher(installDirectory, log);
    }

    public string InstallDirectory { get; }
    public UpdaterSettings Settings { get; }
    public UpdateWorkflow Workflow { get; }
    public ProcessLauncher Launcher { get; }
    public UpdateLog Log { get; }

    public bool IsClientInstalled
    {
      get { return File.Exists(Path.Combine(InstallDirectory, Settings.LaunchExe)); }
    }

    /// <summary>Hands the staged files to the second stage, which waits for this process to end.</summary>
    public bool StartSecondStage()
    {
      int processId;
      using (Process current = Process.GetCurrentProcess())
      {
        processId = current.Id;
      }
      return Launcher.Start(SecondStageExe,
        "--install " + ProcessLauncher.Quote(InstallDirectory) + " --wait-pid " + processId);
    }
  }
}
