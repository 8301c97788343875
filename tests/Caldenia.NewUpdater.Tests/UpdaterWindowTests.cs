using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Caldenia.NewUpdater.App;
using Caldenia.NewUpdater.Core;
using Xunit;

namespace Caldenia.NewUpdater.Tests
{
    /// <summary>The window that Program creates, under Xvfb, against a mirror on 127.0.0.1.</summary>
    public sealed class UpdaterWindowTests : IDisposable
    {
        private readonly TestMirror mirror = new TestMirror();
        private readonly string install;

        public UpdaterWindowTests()
        {
            install = TestSupport.InstallFolder(mirror.Url);
            mirror.Text("Game/a.txt", "a");
            mirror.Manifest("3", "Game/a.txt");
        }

        public void Dispose()
        {
            mirror.Dispose();
            TestSupport.StopClients(install);
        }

        private void MakeUpToDate()
        {
            TestSupport.Write(install, "Game/a.txt", "a");
            File.WriteAllBytes(Path.Combine(install, "version"), mirror.Files["version"]);
        }

        private MainForm Open(params string[] args)
        {
            MainForm form = Program.CreateWindow(install, UpdaterSettings.Load(install), new[] { "--from-caldenia" }.Concat(args).ToArray());
            Field<UpdaterContext>(form, "context").Workflow.RetrySleep = delay => { };
            form.Show();
            return form;
        }

        private static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        /// <summary>
        /// Acts on the dialogs that open while the window runs its own modal loops; closes them
        /// all after 20 s so that a test that fails does not hang.
        /// </summary>
        private static Timer Actor(Func<Form, bool> act)
        {
            var timer = new Timer { Interval = 100 };
            Stopwatch clock = Stopwatch.StartNew();
            timer.Tick += delegate
            {
                foreach (Form open in Application.OpenForms.Cast<Form>().Reverse().ToArray())
                {
                    if (clock.ElapsedMilliseconds > 20000)
                    {
                        open.BeginInvoke((MethodInvoker)open.Close);
                    }
                    else if (act(open))
                    {
                        return;
                    }
                }
            };
            timer.Start();
            return timer;
        }

        private static void Click(Form form, string name)
        {
            Button button = (Button)form.Controls.Find(name, true)[0];
            form.BeginInvoke((MethodInvoker)button.PerformClick);
        }

        [Fact]
        public void UpToDateStartsTheClientAndCloses()
        {
            MakeUpToDate();
            TestSupport.InstallClient(install);

            MainForm form = Open();

            Assert.True(TestSupport.WaitUntil(() => form.IsDisposed));
            Assert.Single(TestSupport.ClientLog(install));
            Assert.Contains("[Shortcut]", File.ReadAllText(Path.Combine(install, UpdateLog.FileName)));
        }

        [Fact]
        public void StagedUpdateStartsTheSecondStageAndCloses()
        {
            TestSupport.CopySecondStage(install);

            MainForm form = Open();

            Assert.True(TestSupport.WaitUntil(() => form.IsDisposed));
            Assert.Equal("a", File.ReadAllText(Path.Combine(install, "UpdaterNew/Game/a.txt")));
            string expected = Path.Combine(install, "NewSecondStageUpdater.exe") + " --install " + install
                + " --wait-pid " + Process.GetCurrentProcess().Id;
            string started = null;
            Assert.True(TestSupport.WaitUntil(() => (started = Directory.GetDirectories("/proc")
                .Select(process => Path.Combine(process, "cmdline"))
                .Select(path => { try { return File.ReadAllText(path).Replace('\0', ' ').Trim(); } catch (Exception) { return string.Empty; } })
                .FirstOrDefault(command => command.EndsWith(expected, StringComparison.Ordinal))) != null));
            TestSupport.Run("pkill", "-f \"" + expected + "\"");
        }

        [Fact]
        public void FailureShowsExplanationReferenceAndButtonsAndRetryChecksAgain()
        {
            mirror.Intercept = context =>
            {
                context.Response.AddHeader("CF-Ray", "77aa-IST");
                TestMirror.Send(context, 503, new byte[0]);
                return true;
            };
            MainForm form = Open();
            MainFormControls view = Field<MainFormControls>(form, "view");

            Assert.True(TestSupport.WaitUntil(() => view.Retry.Visible));
            Assert.True(view.Card.IsError);
            Assert.False(view.TotalProgress.IsIndeterminate);
            Assert.StartsWith("Caldenia guncelleme sunucusu su anda cevap veremiyor.", view.Status.Text);
            Assert.StartsWith("Cozum icin sirasiyla deneyin:" + Environment.NewLine + "1) 10-15 dakika", view.Detail.Text);
            Assert.EndsWith(Environment.NewLine + "Hata kodu: HTTP 503  -  Cloudflare Ray: 77aa-IST", view.Detail.Text);
            Assert.True(view.OpenAnyway.Visible);
            Assert.False(view.OpenAnyway.Enabled);

            TestSupport.InstallClient(install);
            int checks = mirror.RequestsFor("version").Length;
            view.Retry.PerformClick();
            Assert.False(view.Retry.Visible);
            Assert.True(TestSupport.WaitUntil(() => view.Retry.Visible));
            Assert.True(mirror.RequestsFor("version").Length > checks);
            Assert.True(view.OpenAnyway.Enabled);

            view.OpenAnyway.PerformClick();
            Assert.True(form.IsDisposed);
            Assert.True(TestSupport.WaitUntil(() => TestSupport.ClientLog(install).Length == 1));
        }

        [Fact]
        public void LaunchOptionsSaveCompatibilityAndShowWindowsSecurityOutcome()
        {
            MakeUpToDate();
            TestSupport.InstallClient(install);
            bool allowed = false;
            string security = null;
            Timer actor = Actor(open =>
            {
                if (open.GetType().Name == "MessageBoxForm")
                {
                    open.BeginInvoke((MethodInvoker)(() => open.DialogResult = DialogResult.Yes));
                    return true;
                }
                if (!(open is GraphicsOptionsDialog))
                {
                    return false;
                }
                string status = open.Controls["SecurityStatus"].Text;
                if (!allowed)
                {
                    allowed = true;
                    ((CheckBox)open.Controls["Compatibility"]).Checked = true;
                    Click(open, "AllowInWindowsSecurity");
                }
                else if (status.Length > 0 && security == null)
                {
                    security = status;
                    Click(open, "Save");
                }
                return true;
            });

            MainForm form = Open("--launch-options");

            Assert.True(TestSupport.WaitUntil(() => form.IsDisposed));
            actor.Dispose();
            Assert.Equal("Bu bilgisayarda Windows Defender kullanılmıyor.", security);
            Assert.Equal("angle-warp", File.ReadAllText(Path.Combine(install, GraphicsLaunchPolicy.GraphicsModeFile)));
            Assert.True(TestSupport.WaitUntil(() => TestSupport.ClientLog(install).Length == 1));
            Assert.Contains("QT_OPENGL=angle QT_ANGLE_PLATFORM=warp QT_QUICK_BACKEND= QSG_RHI= QSG_RHI_BACKEND=", TestSupport.ClientLog(install)[0]);
        }

        [Fact]
        public void PreviewShowsSampleValuesAndNeitherChecksNorSaves()
        {
            bool saved = false;
            Timer actor = Actor(open =>
            {
                if (!(open is GraphicsOptionsDialog) || saved)
                {
                    return false;
                }
                saved = !open.Controls["AllowInWindowsSecurity"].Enabled;
                ((CheckBox)open.Controls["Compatibility"]).Checked = true;
                Click(open, "Save");
                return true;
            });
            MainForm form = Open("--preview");
            MainFormControls view = Field<MainFormControls>(form, "view");

            view.LaunchOptions.PerformClick();
            actor.Dispose();
            TestSupport.WaitUntil(() => false, 1000);

            Assert.True(saved);
            Assert.Equal("%68", view.Percent.Text);
            Assert.Equal("%37", view.TotalPercent.Text);
            Assert.Equal("Toplam güncelleme · 3 / 8 dosya", view.TotalLabel.Text);
            Assert.Empty(mirror.Requests);
            Assert.False(File.Exists(Path.Combine(install, GraphicsLaunchPolicy.GraphicsModeFile)));
            view.Close.PerformClick();
            Assert.True(form.IsDisposed);
        }

        [Fact]
        public void DevChannelChecksTheDevFolder()
        {
            MakeUpToDate();
            mirror.Files["dev/version"] = mirror.Files["version"];
            mirror.Files["dev/Game/a.txt"] = mirror.Files["Game/a.txt"];
            TestSupport.Write(install, UpdateChannel.FileName, "[Update]\nChannel=Dev\n");
            TestSupport.InstallClient(install);

            MainForm form = Open();

            Assert.EndsWith("(DEV - test sürümü)", form.Text);
            Assert.True(TestSupport.WaitUntil(() => form.IsDisposed));
            Assert.NotEmpty(mirror.RequestsFor("dev/version"));
            Assert.Empty(mirror.RequestsFor("version"));
        }

        [Fact]
        public void StartWithoutLauncherArgumentIsRefused()
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            using (Process updater = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(bin, "BelsaVan.exe") + "\"")
            {
                UseShellExecute = false
            }))
            {
                bool ended = updater.WaitForExit(3000);
                if (!ended)
                {
                    updater.Kill();
                }
                Assert.False(ended, "shows the message until it is closed");
                Assert.False(File.Exists(Path.Combine(bin, UpdateLog.FileName)));
            }
        }
    }
}
