using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace Caldenia.NewUpdater.Tests
{
    /// <summary>NewSecondStageUpdater.exe started as a process on a temporary install folder.</summary>
    public sealed class SecondStageTests
    {
        private static int RunSecondStage(string install, string arguments)
        {
            TestSupport.CopySecondStage(install);
            return TestSupport.Run("mono", "\"" + Path.Combine(install, "NewSecondStageUpdater.exe") + "\" " + arguments);
        }

        private static Process StartClient(string directory)
        {
            return Process.Start(new ProcessStartInfo(Path.Combine(directory, "Runtime/CaldeniaClient.exe"))
            {
                WorkingDirectory = directory,
                UseShellExecute = false
            });
        }

        [Fact]
        public void InstallsStagedUpdateAndRestartsTheClient()
        {
            string install = TestSupport.InstallFolder("http://127.0.0.1:9/");
            string elsewhere = TestSupport.InstallFolder();
            byte[] same = Encoding.UTF8.GetBytes("same");
            byte[] changed = Encoding.UTF8.GetBytes("changed");
            TestSupport.Write(install, "same.txt", "same");
            TestSupport.Write(install, "changed.txt", "old");
            TestSupport.Write(install, "Old/obsolete.txt", "obsolete");
            TestSupport.Write(install, "after-delete.txt", "x");
            TestSupport.Write(install, "version", TestSupport.Manifest("1", new System.Collections.Generic.Dictionary<string, byte[]>
            {
                { "same.txt", same }, { "changed.txt", Encoding.UTF8.GetBytes("old") }, { "Old/obsolete.txt", same }
            }));
            string next = TestSupport.Manifest("2", new System.Collections.Generic.Dictionary<string, byte[]>
            {
                { "same.txt", same }, { "changed.txt", changed }, { "New/added.txt", same }
            });
            TestSupport.Write(install, "UpdaterNew/changed.txt", "changed");
            TestSupport.Write(install, "UpdaterNew/New/added.txt", "same");
            TestSupport.Write(install, "UpdaterNew/version", next);
            TestSupport.Write(install, "UpdaterNew/caldenia-after-update.ini", "[Delete]\r\nafter-delete.txt=\r\n");
            TestSupport.InstallClient(install);
            TestSupport.InstallClient(elsewhere);
            Process client = StartClient(install);
            Process other = StartClient(elsewhere);
            Process updater = Process.Start("sleep", "1");
            try
            {
                Stopwatch clock = Stopwatch.StartNew();
                int exitCode = RunSecondStage(install, "--install \"" + install + "\" --wait-pid " + updater.Id);

                Assert.Equal(0, exitCode);
                Assert.True(clock.ElapsedMilliseconds >= 900, "waited for the updater");
                Assert.Equal("changed", File.ReadAllText(Path.Combine(install, "changed.txt")));
                Assert.Equal("same", File.ReadAllText(Path.Combine(install, "New/added.txt")));
                Assert.False(Directory.Exists(Path.Combine(install, "Old")));
                Assert.False(File.Exists(Path.Combine(install, "after-delete.txt")));
                Assert.Equal(next, File.ReadAllText(Path.Combine(install, "version")));
                Assert.False(Directory.Exists(Path.Combine(install, "UpdaterNew")));
                string log = File.ReadAllText(Path.Combine(install, "newupdater.log"));
                Assert.Contains("[SecondStage] Istemci kapatiliyor: " + Path.Combine(install, "Runtime/CaldeniaClient.exe"), log);
                Assert.Contains("[SecondStage] Kuruldu: 2 dosya, kaldirilan: 1", log);
                Assert.Contains("[AfterUpdate] yapildi Delete after-delete.txt", log);
                Assert.True(client.WaitForExit(5000));
                Assert.False(other.HasExited);
                Assert.True(TestSupport.WaitUntil(() => TestSupport.ClientLog(install).Length == 2));
            }
            finally
            {
                TestSupport.StopClients(install);
                TestSupport.StopClients(elsewhere);
            }
        }

        [Fact]
        public void RefusesBadArguments()
        {
            string install = TestSupport.InstallFolder();
            Assert.Equal(2, RunSecondStage(install, "--install \"" + install + "/missing\""));
            Assert.Equal(2, RunSecondStage(install, "--install \"" + install + "\" --wait-pid x"));
        }
    }
}
