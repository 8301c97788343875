/*
 * Holds every control of the main window as readonly fields created together. MainForm passes this
 * single instance to MainFormLayout.Apply for placement and then sets text and state on the same
 * objects. Close and Minimize share one button type and differ only by its constructor flag, while
 * the themed buttons come from UpdaterTheme.CreateButton.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Caldenia.NewUpdater.App
{
  internal sealed class MainFormControls
  {
    public readonly PictureBox Logo = new PictureBox();
    public readonly Label Channel = new Label();
    public readonly RoundedCard Card = new RoundedCard();
    public readonly Label CardTitle = new Label();
    public readonly Label Status = new Label();
    public readonly Label Percent = new Label();
    public readonly Label FileName = new Label();
    public readonly Label TotalLabel = new Label();
    public readonly Label TotalPercent = new Label();
    public readonly ThemedProgressBar TotalProgress = new ThemedProgressBar();
    public readonly ThemedProgressBar Progress = new ThemedProgressBar();
    /// <summary>
    /// Its transparent background keeps the detail text area from covering the form's own
    /// background.
    /// </summary>
    public readonly Panel DetailViewport = new Panel { BackColor = Color.Transparent };
    public readonly Label Detail = new Label();
    public readonly Label Hint = new Label();
    public readonly Button Close = new WindowControlButton(true);
    public readonly Button Minimize = new WindowControlButton(false);
    public readonly Button LaunchOptions = UpdaterTheme.CreateButton("Başlatma ayarları", false);
    public readonly Button Retry = UpdaterTheme.CreateButton("Tekrar Dene", true);
    public readonly Button OpenAnyway = UpdaterTheme.CreateButton("Yine de Aç", false);
  }
}
