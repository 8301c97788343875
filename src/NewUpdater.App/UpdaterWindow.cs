using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Caldenia.NewUpdater.App
{
  internal static class UpdaterTheme
  {
    public const string ArtId = "caldenia-default";

    public static readonly Color Surface = Color.FromArgb(22, 24, 31);
    public static readonly Color Text = Color.FromArgb(236, 238, 243);
    public static readonly Color TextMuted = Color.FromArgb(150, 156, 170);
    public static readonly Color Danger = Color.FromArgb(232, 84, 84);
    public static readonly Color Success = Color.FromArgb(80, 196, 122);
    internal static readonly Color Accent = Color.FromArgb(214, 162, 62);
    internal static readonly Color Track = Color.FromArgb(48, 52, 64);

    public static readonly Font Body = BrandAssets.Heavy(BrandAssets.MediumFamily, 9.5F, new Font(FontFamily.GenericSansSerif, 9.5F));
    public static readonly Font Status = BrandAssets.Heavy(BrandAssets.BoldFamily, 13F, new Font(FontFamily.GenericSansSerif, 13F, FontStyle.Bold));
    public static readonly Font Small = BrandAssets.Heavy(BrandAssets.MediumFamily, 8.5F, new Font(FontFamily.GenericSansSerif, 8.5F));

    public static Button CreateButton(string text, bool isPrimary)
    {
      var button = new Button
      {
        Text = text,
        FlatStyle = FlatStyle.Flat,
        Font = Body,
        Cursor = Cursors.Hand,
        BackColor = isPrimary ? Accent : Track,
        ForeColor = isPrimary ? Surface : Text,
        UseVisualStyleBackColor = false
      };
      button.FlatAppearance.BorderSize = 0;
      return button;
    }
  }

  /// <summary>The borderless window: paints the brand background and moves when dragged.</summary>
  internal class UpdaterWindow : Form
  {
    private readonly Image background = BrandAssets.Background();
    private Point dragStart;
    private bool isDragging;

    public UpdaterWindow()
    {
      Text = "CALDENIA · Güncelleyici";
      FormBorderStyle = FormBorderStyle.None;
      StartPosition = FormStartPosition.CenterScreen;
      BackColor = UpdaterTheme.Surface;
      ForeColor = UpdaterTheme.Text;
      Font = UpdaterTheme.Body;
      DoubleBuffered = true;
      Icon = BrandAssets.AppIcon() ?? Icon;
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
      base.OnPaintBackground(e);
      if (background != null)
      {
        e.Graphics.DrawImage(background, ClientRectangle);
      }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
      base.OnMouseDown(e);
      isDragging = e.Button == MouseButtons.Left;
      dragStart = e.Location;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
      base.OnMouseMove(e);
      if (isDragging)
      {
        Location = new Point(Location.X + e.X - dragStart.X, Location.Y + e.Y - dragStart.Y);
      }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
      base.OnMouseUp(e);
      isDragging = false;
    }
  }

  internal sealed class RoundedCard : Panel
  {
    private const int Radius = 12;
    private readonly Image panel = BrandAssets.Panel();
    private bool isError;

    public RoundedCard()
    {
      BackColor = Color.Transparent;
      DoubleBuffered = true;
    }

    public bool IsError
    {
      get { return isError; }
      set { isError = value; Invalidate(); }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
      e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
      Rectangle bounds = new Rectangle(0, 0, Width - 1, Height - 1);
      using (GraphicsPath path = new GraphicsPath())
      using (Brush fill = new SolidBrush(Color.FromArgb(230, 30, 33, 42)))
      using (Pen border = new Pen(isError ? UpdaterTheme.Danger : UpdaterTheme.Track))
      {
        int diameter = Radius * 2;
        path.AddArc(bounds.X, bounds.Y, diameter, diameter, 180, 90);
        path.AddArc(bounds.Right - diameter, bounds.Y, diameter, diameter, 270, 90);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(bounds.X, bounds.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        e.Graphics.FillPath(fill, path);
        if (panel != null)
        {
          e.Graphics.SetClip(path);
          e.Graphics.DrawImage(panel, bounds);
          e.Graphics.ResetClip();
        }
        e.Graphics.DrawPath(border, path);
      }
      base.OnPaint(e);
    }
  }

  internal sealed class ThemedProgressBar : Control
  {
    private const int SweepWidth = 90;
    private readonly Timer sweep = new Timer { Interval = 30 };
    private double fraction;
    private bool isIndeterminate;
    private int sweepOffset;

    public ThemedProgressBar()
    {
      SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
      sweep.Tick += delegate
      {
        sweepOffset = (sweepOffset + 6) % (Width + SweepWidth);
        Invalidate();
      };
    }

    public double Fraction
    {
      get { return fraction; }
      set { fraction = Math.Max(0D, Math.Min(1D, value)); Invalidate(); }
    }

    public bool IsIndeterminate
    {
      get { return isIndeterminate; }
      set
      {
        isIndeterminate = value;
        sweep.Enabled = value;
        Invalidate();
      }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
      e.Graphics.Clear(UpdaterTheme.Track);
      using (Brush fill = new SolidBrush(UpdaterTheme.Accent))
      {
        if (isIndeterminate)
        {
          e.Graphics.FillRectangle(fill, sweepOffset - SweepWidth, 0, SweepWidth, Height);
        }
        else
        {
          e.Graphics.FillRectangle(fill, 0, 0, (int)(Width * fraction), Height);
        }
      }
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        sweep.Dispose();
      }
      base.Dispose(disposing);
    }
  }

  internal sealed class WindowControlButton : Button
  {
    public WindowControlButton(bool isClose)
    {
      Text = isClose ? "✕" : "–";
      AccessibleName = isClose ? "Kapat" : "Simge durumuna küçült";
      FlatStyle = FlatStyle.Flat;
      FlatAppearance.BorderSize = 0;
      FlatAppearance.MouseOverBackColor = isClose ? UpdaterTheme.Danger : UpdaterTheme.Track;
      BackColor = Color.Transparent;
      ForeColor = UpdaterTheme.Text;
      Size = new Size(36, 28);
      TabStop = false;
      Cursor = Cursors.Hand;
    }
  }
}
