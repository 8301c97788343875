/*
 * Drives the updater window, which runs the update workflow on a BackgroundWorker and then
 * launches the client, hands off to the second stage, or shows a failure card. When the form is
 * first shown, StartCheck starts the worker. Per-file progress arrives on the worker thread in
 * ReportFileDownload, which throttles it and passes it through ReportProgress to ShowFileDownload
 * on the UI thread. OnFinished then picks the next step. FormClosing sets the volatile isClosing
 * flag so that late worker callbacks leave the form alone. An outcome that arrives while the
 * launch options dialog is open is parked and replayed when the dialog closes, and preview mode
 * turns every workflow action into a no-op.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows.Forms;
using Caldenia.NewUpdater.Core;

namespace Caldenia.NewUpdater.App
{
  internal sealed class MainForm : UpdaterWindow
  {
    /// <summary>
    /// Shared services for the whole window: settings, workflow, launcher, log and install state.
    /// </summary>
    private readonly UpdaterContext context;
    /// <summary>
    /// WorkerReportsProgress must be true, or ReportProgress in ReportFileDownload throws
    /// InvalidOperationException.
    /// </summary>
    private readonly BackgroundWorker worker = new BackgroundWorker { WorkerReportsProgress = true };
    /// <summary>
    /// Volatile because ReportFileDownload reads it on the worker thread while FormClosing writes
    /// it on the UI thread.
    /// </summary>
    private volatile bool isClosing;
    /// <summary>
    /// Set only by ShowPreview, and checked by StartCheck, OnFinished and LaunchClientAndClose so
    /// that preview never runs or launches anything.
    /// </summary>
    private bool previewOnly;
    /// <summary>
    /// Stops the dialog from opening twice and tells OnFinished to defer its outcome.
    /// </summary>
    private bool launchOptionsOpen;
    private UpdateOutcome pendingOutcome;
    private readonly MainFormControls view = new MainFormControls();
    private readonly Stopwatch progressClock = new Stopwatch();
    // Progress reports are throttled so the form repaints at most this often.
    private long lastProgressMs = long.MinValue / 2;
    /// <summary>
    /// A change of path or index marks a new file, which is reported even inside the throttle
    /// window.
    /// </summary>
    private string lastProgressPath;
    private int lastProgressIndex;
    private const int ProgressThrottleMs = 150;
    private const double BytesPerMb = 1024.0 * 1024.0;

    public MainForm(UpdaterContext context) : this(context, true) { }

    // The preview entry point reuses this class so its reduced first paint can
    // never drift from the updater that users will actually see.
    internal MainForm(UpdaterContext context, bool startAutomatically)
    {
      this.context = context;
      MainFormLayout.Apply(this, view);
      if (context.Settings.IsDevChannel)
      {
        Text = Text + " (DEV - test sürümü)";
      }
      view.Channel.Text = context.Settings.IsDevChannel ? "DEV - test sürümü" : string.Empty;

      worker.DoWork += delegate(object sender, DoWorkEventArgs args)
      {
        // Runs on a pool thread, and ReportFileDownload is called from that thread.
        args.Result = context.Workflow.Run(null, ReportFileDownload);
      };
      worker.ProgressChanged += delegate(object sender, ProgressChangedEventArgs args)
      {
        // Reports can still be queued after the window starts closing, so stale ones are dropped.
        if (!isClosing && !IsDisposed)
        {
          ShowFileDownload((FileDownloadProgress)args.UserState);
        }
      };
      worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs args)
      {
        if (!isClosing && !IsDisposed)
        {
          // Error is checked first because reading args.Result when Error is set rethrows the
          // exception.
          if (args.Error != null)
          {
            ShowFailure(FailureText.Summary(args.Error), args.Error);
          }
          else
          {
            OnFinished((UpdateOutcome)args.Result);
          }
        }
      };
      view.LaunchOptions.Click += delegate { OpenLaunchOptions(); };
      view.Retry.Click += delegate { StartCheck(); };
      view.OpenAnyway.Click += delegate { LaunchClientAndClose(); };
      view.Close.Click += delegate { CloseWindow(); };
      view.Minimize.Click += delegate { WindowState = FormWindowState.Minimized; };
      FormClosing += delegate { isClosing = true; };
      KeyDown += delegate(object sender, KeyEventArgs args)
      {
        if (args.KeyCode == Keys.Escape)
        {
          CloseWindow();
        }
      };
      // The preview and launch-options paths pass false, so Shown does not start a check for them.
      if (startAutomatically)
      {
        Shown += delegate { StartCheck(); };
      }
    }

    internal void ShowLaunchOptionsBeforeCheck()
    {
      // Runs after the window is visible so the modal dialog has an owner; the check starts only
      // if the window was not closed meanwhile.
      Shown += delegate
      {
        OpenLaunchOptions();
        if (!isClosing && !IsDisposed)
        {
          StartCheck();
        }
      };
    }

    private void OpenLaunchOptions()
    {
      if (launchOptionsOpen)
      {
        return;
      }
      launchOptionsOpen = true;
      try
      {
        // The dialog writes its choices only outside preview.
        using (var dialog = new GraphicsOptionsDialog(context.InstallDirectory, !previewOnly))
        {
          dialog.ShowDialog(this);
        }
      }
      finally
      {
        // The flag is cleared even if the dialog throws, so later outcomes are not deferred
        // forever.
        launchOptionsOpen = false;
      }
      // Replays an outcome that OnFinished parked while the dialog was modal.
      if (pendingOutcome != null)
      {
        UpdateOutcome outcome = pendingOutcome;
        pendingOutcome = null;
        OnFinished(outcome);
      }
    }

    private void StartCheck()
    {
      if (previewOnly)
      {
        return;
      }
      // Hides Retry and Open Anyway while the worker runs, because RunWorkerAsync rejects a second
      // start while the worker is busy.
      ShowButtons(false);
      view.Card.IsError = false;
      view.CardTitle.Text = "İstemci güncellemesi";
      view.Status.ForeColor = UpdaterTheme.Text;
      view.Status.Text = "Güncellemeler denetleniyor...";
      view.Percent.Text = string.Empty;
      view.Detail.Text = "Güncelleme dosyaları kontrol ediliyor.";
      MainFormLayout.SetDetailAsParagraph(this, view, false);
      view.Progress.IsIndeterminate = true;
      view.Progress.Visible = true;
      view.TotalProgress.IsIndeterminate = true;
      view.FileName.Text = "İndirilen dosya";
      view.TotalLabel.Text = "Toplam güncelleme";
      view.TotalPercent.Text = string.Empty;
      // Resetting the throttle state makes the first report of a retried run always pass.
      lastProgressPath = null;
      lastProgressIndex = 0;
      progressClock.Restart();
      lastProgressMs = long.MinValue / 2;
      worker.RunWorkerAsync();
    }

    /// <summary>
    /// Throttle on the worker thread: with reports at 0, 50, 100 and 160 ms for one file, only the
    /// reports at 0 and 160 reach the UI.
    /// </summary>
    private void ReportFileDownload(FileDownloadProgress state)
    {
      if (isClosing)
      {
        return;
      }
      long now = progressClock.ElapsedMilliseconds;
      bool isNewFile = state.Path != lastProgressPath || state.FileIndex != lastProgressIndex;
      // Completion reports always pass, so the final fraction is never dropped.
      if (!isNewFile && !state.IsComplete && now - lastProgressMs < ProgressThrottleMs)
      {
        return;
      }
      lastProgressPath = state.Path;
      lastProgressIndex = state.FileIndex;
      lastProgressMs = now;
      worker.ReportProgress(0, state);
    }

    private void ShowFileDownload(FileDownloadProgress state)
    {
      view.Status.Text = "Güncelleme indiriliyor...";
      view.FileName.Text = state.Path;
      view.Progress.IsIndeterminate = view.TotalProgress.IsIndeterminate = false;

      view.Progress.Fraction = state.FileFraction;
      view.TotalProgress.Fraction = state.TotalFraction;

      // The cast truncates, so 0.999 shows 99 rather than 100.
      view.Percent.Text = "%" + ((int)(state.FileFraction * 100.0)).ToString();
      view.TotalPercent.Text = "%" + ((int)(state.TotalFraction * 100.0)).ToString();
      view.TotalLabel.Text = "Toplam güncelleme · " + state.FileIndex.ToString() + " / "
        + state.FileCount.ToString() + " dosya";
      // Bytes become MB with the Turkish culture's decimal comma; 71303168 bytes / 1048576 gives
      // "68,0".
      view.Detail.Text = (state.DownloadedBytes / BytesPerMb).ToString("0.0", CultureInfo.GetCultureInfo("tr-TR")) + " MB indirildi";
    }

    private void OnFinished(UpdateOutcome outcome)
    {
      if (previewOnly || isClosing || IsDisposed)
      {
        return;
      }
      // Stored and replayed by OpenLaunchOptions once the dialog closes.
      if (launchOptionsOpen)
      {
        pendingOutcome = outcome;
        return;
      }
      if (outcome.Kind == UpdateOutcomeKind.UpToDate)
      {
        LaunchClientAndClose();
        return;
      }

      if (outcome.Kind == UpdateOutcomeKind.Staged)
      {
        StartSecondStageAndClose(outcome.ServerVersion);
        return;
      }

      // Any kind other than UpToDate or Staged is treated as a failure carrying outcome.Error.
      ShowFailure(FailureText.Summary(outcome.Error), outcome.Error);
    }

    /// <summary>
    /// Hands the staged files to the second stage and closes the window, so the
    /// second stage owns the rest of the installation.
    /// </summary>
    private void StartSecondStageAndClose(string version)
    {
      view.Detail.Text = "Yeni dosyalar yerleştiriliyor. Lütfen bekleyin.";
      view.Status.Text = "Güncelleme kuruluyor (" + version + ")...";
      view.Percent.Text = string.Empty;
      view.Progress.IsIndeterminate = true;
      if (context.StartSecondStage())
      {
        Close();
        return;
      }
      // A null error means this message is not written to the log.
      ShowFailure("Kurulum başlatılamadı.", null);
    }

    private void LaunchClientAndClose()
    {
      if (previewOnly)
      {
        return;
      }
      view.Status.Text = "İstemci başlatılıyor...";
      if (context.Launcher.Start(context.Settings.LaunchExe, null))
      {
        Close();
      }
      else
      {
        ShowFailure("İstemci açılamadı. Tekrar deneyin.", null);
      }
    }

    /// <summary>
    /// Only failures that carry an exception are logged.
    /// </summary>
    private void ShowFailure(string message, Exception error)
    {
      if (error != null)
      {
        context.Log.Write("Updater", message + " " + error);
      }
      view.Card.IsError = true;
      view.CardTitle.Text = "Güncelleme sorunu";
      view.Status.ForeColor = UpdaterTheme.Danger;
      view.Status.Text = message;
      view.Percent.Text = string.Empty;
      view.Detail.Text = FailureText.Detail(error, "Ayrıntı: newupdater.log");
      MainFormLayout.SetDetailAsParagraph(this, view, true);
      view.Progress.IsIndeterminate = view.TotalProgress.IsIndeterminate = false;
      view.Progress.Visible = false;
      ShowButtons(true);
      // Open Anyway is usable only when an installed client exists to start.
      view.OpenAnyway.Enabled = context.IsClientInstalled;
    }

    private void ShowButtons(bool isVisible)
    {
      view.Retry.Visible = isVisible;
      view.OpenAnyway.Visible = isVisible;
      // The window controls stay visible in every state.
      view.Close.Visible = view.Minimize.Visible = true;
    }

    private void CloseWindow()
    {
      Close();
    }

    internal void ShowPreview()
    {
      // Set first, so anything triggered afterwards does nothing; the sample values go through the
      // same ShowFileDownload as real progress.
      previewOnly = true;
      Text = Text + " · Önizleme";
      MainFormLayout.SetDetailAsParagraph(this, view, false);
      ShowFileDownload(new FileDownloadProgress(
        "Runtime/CaldeniaClient.exe",
        3,
        8,
        68L * 1024 * 1024,
        100L * 1024 * 1024,
        80L * 1024 * 1024,
        100L * 1024 * 1024,
        400L * 1024 * 1024,
        false));
      view.Status.Text = "Tasarım önizlemesi";
      view.Hint.Text = "Önizleme · Örnek değerler gösterilir, güncelleme yapılmaz.";
      ShowButtons(false);
    }
  }

}
