/*
 * Starts the updater and supplies its helpers. Program.Main enables TLS, refuses a direct start,
 * loads settings and holds a named mutex, so a second instance exits without a window;
 * CreateWindow then picks the normal, preview or launch-options mode from the arguments.
 * BrandAssets reads images, fonts and the icon from embedded resources, falling back or returning
 * null when a resource is missing. FailureText unwraps wrapper exceptions and builds the summary
 * and detail lines from UpdateFailureExplainer. GraphicsOptionsDialog edits the compatibility
 * launch flag and adds a Windows Defender exclusion, writing nothing when persist is false.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using System.IO;
using System.Windows.Forms;
using Caldenia.NewUpdater.Core;

namespace Caldenia.NewUpdater.App
{
  internal static class BrandAssets
  {
    private const string LogoResource = "Brand.Logo.png";
    private const string BackgroundResource = "Brand.Background.png";

    private const string BoldFontResource = "Brand.Roboto-Bold.ttf";
    private const string MediumFontResource = "Brand.Roboto-Medium.ttf";

    public static Image Logo()
    {
      return LoadImage(LogoResource);
    }

    public static Image Background()
    {
      return LoadThemeImage("Background", BackgroundResource);
    }

    public static Image Panel()
    {
      return LoadThemeImage("Panel", "Brand.Panel.png");
    }

    /// <summary>
    /// For a non-default art id A and role Panel, this tries "Brand.Themes.A.Panel.png" and uses
    /// the fallback resource when that is missing.
    /// </summary>
    private static Image LoadThemeImage(string role, string fallback)
    {
      string art = UpdaterTheme.ArtId;
      return LoadImage(art == "caldenia-default" ? fallback : "Brand.Themes." + art + "." + role + ".png")
        ?? LoadImage(fallback);
    }

    /// <summary>
    /// Declared before the font families because static initializers run in textual order;
    /// otherwise LoadFont would see a null collection.
    /// </summary>
    private static readonly PrivateFontCollection Fonts = new PrivateFontCollection();

    public static readonly FontFamily BoldFamily = LoadFont(BoldFontResource);
    /// <summary>
    /// Falls back to the bold family when the medium font cannot be loaded, so both fields may be
    /// null.
    /// </summary>
    public static readonly FontFamily MediumFamily = LoadFont(MediumFontResource) ?? BoldFamily;

    /// <summary>
    /// The family's own bold weight when it has one, otherwise its regular style.
    /// </summary>
    public static Font Heavy(FontFamily family, float size, Font fallback)
    {
      // Returns the fallback for a null family and also when the Font constructor throws
      // ArgumentException.
      if (family == null)
      {
        return fallback;
      }
      try
      {
        FontStyle style = family.IsStyleAvailable(FontStyle.Bold) ? FontStyle.Bold : FontStyle.Regular;
        return new Font(family, size, style);
      }
      catch (ArgumentException)
      {
        return fallback;
      }
    }

    /// <summary>
    /// Diffs the family list around AddMemoryFont and takes what is new. Null
    /// when the resource is missing or truncated.
    /// </summary>
    private static FontFamily LoadFont(string resource)
    {
      using (Stream stream = typeof(BrandAssets).Assembly.GetManifestResourceStream(resource))
      {
        if (stream == null)
        {
          return null;
        }

        byte[] data = new byte[stream.Length];
        int offset = 0;
        // Stream.Read may return fewer bytes than asked, so reading loops; an early zero means the
        // resource is truncated.
        while (offset < data.Length)
        {
          int read = stream.Read(data, offset, data.Length - offset);
          if (read <= 0)
          {
            return null;
          }
          offset += read;
        }

        // AddMemoryFont takes an unmanaged pointer, so the bytes are copied into CoTaskMem memory.
        IntPtr buffer = Marshal.AllocCoTaskMem(data.Length);
        Marshal.Copy(data, 0, buffer, data.Length);

        var before = new System.Collections.Generic.HashSet<string>();
        foreach (FontFamily family in Fonts.Families)
        {
          before.Add(family.Name);
        }

        Fonts.AddMemoryFont(buffer, data.Length);

        // If the added font belongs to a family name already in the collection, no new name
        // appears and the result is null.
        foreach (FontFamily family in Fonts.Families)
        {
          if (!before.Contains(family.Name))
          {
            return family;
          }
        }
        return null;
      }
    }

    public static Icon AppIcon()
    {
      using (Stream stream = typeof(BrandAssets).Assembly
        .GetManifestResourceStream("Brand.AppIcon.ico"))
      {
        // Asks the icon stream for its 128×128 image, or the closest size it holds.
        return stream == null ? null : new Icon(stream, 128, 128);
      }
    }

    private static Image LoadImage(string resource)
    {
      // The stream is left open because an image from Image.FromStream needs its stream for as
      // long as it lives.
      Stream stream = typeof(BrandAssets).Assembly.GetManifestResourceStream(resource);
      if (stream != null)
      {
        return Image.FromStream(stream);
      }
      return null;
    }
  }

  internal static class FailureText
  {
    private const string FallbackSummary = "Güncelleme sunucusuna ulaşılamadı.";

    public static string Summary(Exception error)
    {
      string summary = UpdateFailureExplainer.Explain(RootCause(error)).Summary;
      // An empty or whitespace summary from the explainer is replaced by the fixed fallback text.
      return string.IsNullOrWhiteSpace(summary) ? FallbackSummary : summary;
    }

    public static string Detail(Exception error, string logDetail)
    {
      // Without an exception, only the caller's log hint is shown.
      if (error == null)
      {
        return logDetail;
      }
      Exception cause = RootCause(error);
      UpdateFailureExplanation explanation = UpdateFailureExplainer.Explain(cause);
      string full = UpdateFailureExplainer.ExplainForUser(cause);
      // Text that ExplainForUser adds after the explanation's own user text; if that text is 40
      // characters and the full text is 70, the trimmed last 30 become the remainder.
      string remainder = full.Length > explanation.ToUserText().Length
        ? full.Substring(explanation.ToUserText().Length).Trim()
        : string.Empty;
      string advice = explanation.HasAdvice ? explanation.Advice : logDetail;
      return remainder.Length > 0 ? advice + Environment.NewLine + remainder : advice;
    }

    /// <summary>
    /// Unwraps only these two wrapper types: UpdateFailedException around RetriesExhaustedException
    /// around IOException yields the IOException.
    /// </summary>
    private static Exception RootCause(Exception error)
    {
      Exception inner = error;
      while ((inner is UpdateFailedException || inner is RetriesExhaustedException) && inner.InnerException != null)
      {
        inner = inner.InnerException;
      }
      return inner;
    }
  }

  internal sealed class GraphicsOptionsDialog : Form
  {
    private readonly string installDirectory;
    /// <summary>
    /// False in preview: the checkbox can still be toggled, but Save writes nothing and the
    /// Defender button is disabled.
    /// </summary>
    private readonly bool persist;
    private readonly CheckBox compatible = new CheckBox();
    private readonly Label status = new Label();
    private readonly Label securityStatus = new Label();

    internal GraphicsOptionsDialog(string installDirectory, bool persist)
    {
      this.installDirectory = installDirectory;
      this.persist = persist;
      Text = "CALDENIA · Başlatma ayarları";
      AutoScaleDimensions = new SizeF(96F, 96F);
      AutoScaleMode = AutoScaleMode.Dpi;
      ClientSize = new Size(460, 392);
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = false;
      MinimizeBox = false;
      ShowInTaskbar = false;
      StartPosition = FormStartPosition.CenterParent;
      BackColor = UpdaterTheme.Surface;
      ForeColor = UpdaterTheme.Text;
      Font = UpdaterTheme.Body;

      Label title = new Label
      {
        Text = "İstemci açılışı",
        Font = UpdaterTheme.Status,
        ForeColor = UpdaterTheme.Text,
        Bounds = new Rectangle(24, 20, 412, 32)
      };
      compatible.Name = "Compatibility";
      compatible.Text = "Uyumlu başlat";
      compatible.AccessibleName = "Uyumlu başlat";
      compatible.AccessibleDescription = "Yalnızca bu kurulumda istemci çizimini işlemciye geçirir. Kapatılarak normal çizime dönülebilir.";
      compatible.SetBounds(24, 66, 412, 30);
      compatible.ForeColor = UpdaterTheme.Text;
      compatible.FlatStyle = FlatStyle.Flat;
      // The checkbox starts from the policy stored in the install directory.
      compatible.Checked = GraphicsLaunchPolicy.IsCompatibilityEnabled(installDirectory);
      compatible.TabIndex = 0;
      Label description = new Label
      {
        Text = "İstemci açılmıyorsa etkinleştirin. Bazı bilgisayarlarda arayüz daha yavaş çalışabilir.\r\n\r\nYalnızca istemcinin çizimi değişir. Oyun ayarlarınız değişmez.",
        ForeColor = UpdaterTheme.TextMuted,
        Bounds = new Rectangle(24, 106, 412, 88)
      };
      status.Name = "SaveStatus";
      status.SetBounds(24, 196, 412, 22);
      status.Font = UpdaterTheme.Small;
      status.ForeColor = UpdaterTheme.TextMuted;
      status.Text = persist ? "Bu bilgisayardaki kurulum için hatırlanır." : "Önizleme · Tercih diske kaydedilmez.";
      Button save = UpdaterTheme.CreateButton("KAYDET", true);
      save.Name = "Save";
      save.SetBounds(296, 346, 140, 32);
      save.TabIndex = 2;
      save.Click += delegate { SaveSelection(); };
      // Pressing Enter saves the choice.
      AcceptButton = save;
      Controls.AddRange(new Control[] { title, compatible, description, status, save });
      Controls.AddRange(CreateSecuritySection());
    }

    private Control[] CreateSecuritySection()
    {
      Label heading = new Label
      {
        Text = "Windows güvenliği",
        Font = UpdaterTheme.Status,
        ForeColor = UpdaterTheme.Text,
        Bounds = new Rectangle(24, 232, 412, 30)
      };
      Label description = new Label
      {
        Text = "Oyun açılmıyorsa ya da antivirüs oyun dosyalarını siliyorsa oyun klasörünü Windows Defender dışlamalarına ekleyin.",
        ForeColor = UpdaterTheme.TextMuted,
        Bounds = new Rectangle(24, 264, 412, 40)
      };
      Button allow = UpdaterTheme.CreateButton("İZİN VER", false);
      allow.Name = "AllowInWindowsSecurity";
      allow.AccessibleDescription = "Kurulum ve oyun klasörünü Windows Defender dışlamalarına ekler.";
      allow.SetBounds(24, 308, 140, 32);
      allow.TabIndex = 1;
      allow.Enabled = persist;
      allow.Click += delegate { AllowInWindowsSecurity(); };
      securityStatus.Name = "SecurityStatus";
      securityStatus.SetBounds(174, 314, 262, 22);
      securityStatus.Font = UpdaterTheme.Small;
      securityStatus.ForeColor = UpdaterTheme.TextMuted;
      securityStatus.AutoEllipsis = true;
      securityStatus.Text = persist ? string.Empty : "Önizleme · Uygulanmaz.";
      return new Control[] { heading, description, allow, securityStatus };
    }

    private void AllowInWindowsSecurity()
    {
      DialogResult answer = MessageBox.Show(
        this,
        "Kurulum klasörü ve oyun klasörü Windows Defender taramasının dışında tutulacak:\r\n\r\n"
          + installDirectory + "\r\n\r\nDevam edilsin mi?",
        "CALDENIA · Windows güvenliği",
        MessageBoxButtons.YesNo,
        MessageBoxIcon.Question);
      // Any answer other than Yes leaves Defender untouched.
      if (answer != DialogResult.Yes)
      {
        return;
      }

      ExclusionOutcome outcome;
      // The finally block restores the cursor even when Apply throws.
      Cursor = Cursors.WaitCursor;
      try
      {
        outcome = new DefenderExclusion(new DefenderWmiApplier()).Apply(installDirectory);
      }
      catch (Exception)
      {
        // The updater keeps working without the exclusion.
        outcome = ExclusionOutcome.Failed;
      }
      finally
      {
        Cursor = Cursors.Default;
      }
      ShowSecurityOutcome(outcome);
    }

    private void ShowSecurityOutcome(ExclusionOutcome outcome)
    {
      if (outcome == ExclusionOutcome.Added)
      {
        securityStatus.ForeColor = UpdaterTheme.Success;
        securityStatus.Text = "Oyun klasörü eklendi.";
        return;
      }
      // Every outcome except Added and Unavailable, including Failed, gets the manual-fallback
      // message.
      securityStatus.ForeColor = UpdaterTheme.TextMuted;
      securityStatus.Text = outcome == ExclusionOutcome.Unavailable
        ? "Bu bilgisayarda Windows Defender kullanılmıyor."
        : "Windows izin vermedi; elle eklenebilir.";
    }

    private void SaveSelection()
    {
      try
      {
        // The dialog closes only after a successful write, or immediately in preview.
        if (persist)
        {
          GraphicsLaunchPolicy.SetCompatibilityEnabled(installDirectory, compatible.Checked);
        }
        DialogResult = DialogResult.OK;
        Close();
      }
      catch (Exception error)
      {
        // Only file-access errors are shown inline and keep the dialog open; any other exception
        // propagates.
        if (!(error is IOException || error is UnauthorizedAccessException))
        {
          throw;
        }
        status.ForeColor = UpdaterTheme.Danger;
        status.Text = "Tercih kaydedilemedi. Kurulum klasörünün yazma iznini kontrol edin.";
        status.AutoEllipsis = true;
      }
    }
  }

  internal static class Program
  {
    private const string PreviewArgument = "--preview";
    private const string LaunchOptionsArgument = "--launch-options";

    [STAThread]
    private static void Main(string[] args)
    {
      // Enabled before any window or network call exists.
      ModernTls.Enable();
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      if (!LaunchGuard.IsStartedByLauncher(args))
      {
        MessageBox.Show(LaunchGuard.DirectStartMessage, LaunchGuard.DirectStartTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
        return;
      }

      // The install directory is the folder that holds this executable.
      string installDirectory = Path.GetDirectoryName(typeof(Program).Assembly.Location);
      UpdaterSettings settings = UpdaterSettings.Load(installDirectory);
      bool acquired;
      // When another process holds the mutex, acquired is false and Main returns without a window;
      // the using block keeps ownership until Application.Run ends.
      using (new System.Threading.Mutex(true, settings.UpdaterMutex, out acquired))
      {
        if (acquired)
        {
          Application.Run(CreateWindow(installDirectory, settings, args));
        }
      }
    }

    /// <summary>The window that the arguments ask for: the updater, its preview, or the launch options first.</summary>
    internal static MainForm CreateWindow(string installDirectory, UpdaterSettings settings, string[] args)
    {
      // The log and shortcut maintenance run in every mode, before any window exists.
      UpdateLog log = new UpdateLog(installDirectory);
      ShortcutMaintenance.Run(installDirectory, log);
      UpdaterContext context = new UpdaterContext(installDirectory, settings, log);
      // Preview wins when both arguments are given, and both special modes stop Shown from
      // starting the check by itself.
      if (Array.IndexOf(args, PreviewArgument) >= 0)
      {
        MainForm preview = new MainForm(context, false);
        preview.ShowPreview();
        return preview;
      }
      if (Array.IndexOf(args, LaunchOptionsArgument) >= 0)
      {
        MainForm options = new MainForm(context, false);
        options.ShowLaunchOptionsBeforeCheck();
        return options;
      }
      return new MainForm(context);
    }
  }
}
