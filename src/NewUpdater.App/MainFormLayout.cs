using System.Drawing;
using System.Windows.Forms;

namespace Caldenia.NewUpdater.App
{
  /// <summary>Lays the controls of <see cref="MainFormControls"/> on the window.</summary>
  internal static class MainFormLayout
  {
    private const int Width = 560;
    private const int Height = 392;
    private const int CardInner = 472;
    private static readonly Rectangle DetailBounds = new Rectangle(20, 156, CardInner, 66);

    public static void Apply(Form form, MainFormControls view)
    {
      form.SuspendLayout();
      form.ClientSize = new Size(Width, Height);
      form.KeyPreview = true;

      view.Logo.Image = BrandAssets.Logo();
      view.Logo.SizeMode = PictureBoxSizeMode.Zoom;
      view.Logo.BackColor = Color.Transparent;
      view.Logo.Bounds = new Rectangle(24, 18, 140, 44);
      Place(view.Channel, 176, 32, 240, 20, UpdaterTheme.Small, UpdaterTheme.Danger);
      view.Minimize.Location = new Point(Width - 80, 8);
      view.Close.Location = new Point(Width - 44, 8);

      view.Card.Bounds = new Rectangle(24, 76, 512, 236);
      Place(view.CardTitle, 20, 14, 300, 20, UpdaterTheme.Small, UpdaterTheme.TextMuted);
      Place(view.Percent, 380, 8, 112, 28, UpdaterTheme.Status, UpdaterTheme.Text);
      Place(view.Status, 20, 36, CardInner, 30, UpdaterTheme.Status, UpdaterTheme.Text);
      view.Status.AutoEllipsis = true;
      view.Percent.TextAlign = ContentAlignment.TopRight;
      Place(view.FileName, 20, 74, 380, 20, UpdaterTheme.Small, UpdaterTheme.TextMuted);
      view.FileName.AutoEllipsis = true;
      view.Progress.Bounds = new Rectangle(20, 96, CardInner, 8);
      Place(view.TotalLabel, 20, 114, 380, 20, UpdaterTheme.Small, UpdaterTheme.TextMuted);
      Place(view.TotalPercent, 400, 114, 92, 20, UpdaterTheme.Small, UpdaterTheme.TextMuted);
      view.TotalPercent.TextAlign = ContentAlignment.TopRight;
      view.TotalProgress.Bounds = new Rectangle(20, 136, CardInner, 8);
      view.DetailViewport.Bounds = DetailBounds;
      view.Detail.Font = UpdaterTheme.Small;
      view.Detail.ForeColor = UpdaterTheme.Text;
      view.Detail.BackColor = Color.Transparent;
      view.DetailViewport.Controls.Add(view.Detail);
      view.Card.Controls.AddRange(new Control[]
      {
        view.CardTitle, view.Status, view.Percent, view.FileName, view.Progress,
        view.TotalLabel, view.TotalPercent, view.TotalProgress, view.DetailViewport
      });
      SetDetailAsParagraph(form, view, false);

      Place(view.Hint, 24, 318, 512, 18, UpdaterTheme.Small, UpdaterTheme.TextMuted);
      view.LaunchOptions.Bounds = new Rectangle(24, 344, 168, 32);
      view.OpenAnyway.Bounds = new Rectangle(240, 344, 144, 32);
      view.Retry.Bounds = new Rectangle(392, 344, 144, 32);
      view.Retry.Visible = view.OpenAnyway.Visible = false;

      form.Controls.AddRange(new Control[]
      {
        view.Logo, view.Channel, view.Minimize, view.Close, view.Card, view.Hint,
        view.LaunchOptions, view.OpenAnyway, view.Retry
      });
      form.ResumeLayout(false);
    }

    /// <summary>The detail as one line, or as a paragraph that scrolls in its viewport.</summary>
    public static void SetDetailAsParagraph(Form form, MainFormControls view, bool isParagraph)
    {
      form.SuspendLayout();
      view.DetailViewport.AutoScroll = isParagraph;
      view.Detail.AutoEllipsis = !isParagraph;
      view.Detail.AutoSize = isParagraph;
      view.Detail.MaximumSize = isParagraph ? new Size(CardInner - SystemInformation.VerticalScrollBarWidth, 0) : Size.Empty;
      view.Detail.Location = Point.Empty;
      if (!isParagraph)
      {
        view.Detail.Size = new Size(CardInner, 20);
      }
      view.DetailViewport.AutoScrollPosition = Point.Empty;
      form.ResumeLayout(true);
    }

    private static void Place(Label label, int x, int y, int width, int height, Font font, Color color)
    {
      label.Bounds = new Rectangle(x, y, width, height);
      label.Font = font;
      label.ForeColor = color;
      label.BackColor = Color.Transparent;
    }
  }
}
