using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using Caldenia.NewUpdater.App;
using Caldenia.NewUpdater.Core;
using Xunit;

namespace Caldenia.NewUpdater.Tests
{
    /// <summary>The update check and download, through the workflow that the updater's context builds.</summary>
    public sealed class UpdateWorkflowTests : IDisposable
    {
        private readonly TestMirror mirror = new TestMirror();
        private readonly List<string> log = new List<string>();

        public void Dispose()
        {
            mirror.Dispose();
        }

        private UpdateOutcome Run(string install)
        {
            UpdateWorkflow workflow = new UpdaterContext(install, UpdaterSettings.Load(install), new UpdateLog(install)).Workflow;
            workflow.RetrySleep = delay => { };
            workflow.Log = log.Add;
            return workflow.Run(null);
        }

        private static string Staged(string install, string path)
        {
            return File.ReadAllText(Path.Combine(install, "UpdaterNew", path));
        }

        [Fact]
        public void UpToDateWhenFilesAndVersionMatch()
        {
            string install = TestSupport.InstallFolder(mirror.Url);
            mirror.Text("Game/a.txt", "a");
            mirror.Manifest("7", "Game/a.txt");
            TestSupport.Write(install, "Game/a.txt", "a");
            TestSupport.Write(install, "version", Encoding.UTF8.GetString(mirror.Files["version"]));
            Directory.CreateDirectory(Path.Combine(install, "UpdaterNew"));

            UpdateOutcome outcome = Run(install);

            Assert.Equal(UpdateOutcomeKind.UpToDate, outcome.Kind);
            Assert.Empty(mirror.RequestsFor("Game/a.txt"));
            Assert.False(Directory.Exists(Path.Combine(install, "UpdaterNew")));
        }

        [Fact]
        public void StagesOnlyChangedFilesWithTheListLast()
        {
            string install = TestSupport.InstallFolder(mirror.Url);
            mirror.Text("Game/same.txt", "same");
            mirror.Text("Game/changed.txt", "new content");
            mirror.Text("Game/Sub Folder/new.txt", "added");
            mirror.Manifest("2", "Game/same.txt", "Game/changed.txt", "Game/Sub Folder/new.txt");
            TestSupport.Write(install, "Game/same.txt", "same");
            TestSupport.Write(install, "Game/changed.txt", "old");

            UpdateOutcome outcome = Run(install);

            Assert.Equal(UpdateOutcomeKind.Staged, outcome.Kind);
            Assert.Equal("2", outcome.ServerVersion);
            Assert.Empty(mirror.RequestsFor("Game/same.txt"));
            Assert.Equal("new content", Staged(install, "Game/changed.txt"));
            Assert.Equal("added", Staged(install, "Game/Sub Folder/new.txt"));
            Assert.Equal(Encoding.UTF8.GetString(mirror.Files["version"]), Staged(install, "version"));
            Assert.False(File.Exists(Path.Combine(install, "UpdaterNew/Game/same.txt")));
        }

        [Fact]
        public void ResumesPartFileWithRangeAndIfRange()
        {
            string install = TestSupport.InstallFolder(mirror.Url);
            string content = new string('x', 3000) + new string('y', 3000);
            mirror.Text("big.bin", content);
            mirror.Manifest("2", "big.bin");
            TestSupport.Write(install, "UpdaterNew/big.bin.part", content.Substring(0, 3000));
            string etag = "\"" + TestSupport.Identity(mirror.Files["big.bin"]) + "\"";
            TestSupport.Write(install, "UpdaterNew/big.bin.part.etag", etag);

            Assert.Equal(UpdateOutcomeKind.Staged, Run(install).Kind);

            Assert.Equal(new[] { "big.bin range=bytes=3000- if-range=" + etag }, mirror.RequestsFor("big.bin"));
            Assert.Equal(content, Staged(install, "big.bin"));
            Assert.False(File.Exists(Path.Combine(install, "UpdaterNew/big.bin.part.etag")));
        }

        [Fact]
        public void UsesArchivedObjectAndFallsBackToPlainFileWhereMirrorHasNone()
        {
            string install = TestSupport.InstallFolder(mirror.Url);
            string example = Path.Combine(TestSupport.RepoRoot, "stubs/mirror/Game/");
            mirror.Files["Game/data.txt"] = File.ReadAllBytes(example + "data.txt");
            mirror.Files["Game/data.txt.lzma"] = File.ReadAllBytes(example + "data.txt.lzma");
            mirror.Text("Game/plain.txt", "plain");
            mirror.Manifest("2", "Game/data.txt", "Game/plain.txt");
            mirror.Text("version", Encoding.UTF8.GetString(mirror.Files["version"]) + "[ArchivedFiles]\n"
                + "Game/data.txt=" + TestSupport.Identity(mirror.Files["Game/data.txt.lzma"]) + ",1\n"
                + "Game/plain.txt=" + TestSupport.Identity(new byte[] { 1 }) + ",1\n");

            Assert.Equal(UpdateOutcomeKind.Staged, Run(install).Kind);

            Assert.Equal(File.ReadAllText(example + "data.txt"), Staged(install, "Game/data.txt"));
            Assert.Empty(mirror.RequestsFor("Game/data.txt"));
            Assert.Single(mirror.RequestsFor("Game/plain.txt.lzma"));
            Assert.Equal("plain", Staged(install, "Game/plain.txt"));
            Assert.Empty(Directory.GetFiles(Path.Combine(install, "UpdaterNew"), "*.part", SearchOption.AllDirectories));
        }

        [Fact]
        public void SkipsFailingMirrorForTheNext()
        {
            using (var broken = new TestMirror { Intercept = context => { TestMirror.Send(context, 500, new byte[0]); return true; } })
            {
                string install = TestSupport.InstallFolder(broken.Url, mirror.Url);
                mirror.Text("a.txt", "a");
                mirror.Manifest("2", "a.txt");

                Assert.Equal(UpdateOutcomeKind.Staged, Run(install).Kind);

                Assert.Equal("a", Staged(install, "a.txt"));
                Assert.NotEmpty(broken.RequestsFor("version"));
            }
        }

        [Fact]
        public void KeepsTheServerErrorScheduleWhenALaterMirrorFailsOtherwise()
        {
            using (var broken = new TestMirror { Intercept = context => { TestMirror.Send(context, 503, new byte[0]); return true; } })
            {
                Assert.Equal(UpdateOutcomeKind.Failed, Run(TestSupport.InstallFolder(broken.Url, mirror.Url)).Kind);

                Assert.Equal(4, broken.RequestsFor("version").Length);
            }
        }

        [Fact]
        public void ReadsAListThatChangedDuringTheDownloadAgainOnce()
        {
            string install = TestSupport.InstallFolder(mirror.Url);
            mirror.Text("a.txt", "old");
            mirror.Manifest("1", "a.txt");
            mirror.Text("a.txt", "published meanwhile");
            mirror.Intercept = context =>
            {
                if (context.Request.Url.AbsolutePath == "/a.txt")
                {
                    mirror.Manifest("2", "a.txt");
                }
                return false;
            };

            UpdateOutcome outcome = Run(install);

            Assert.Equal(UpdateOutcomeKind.Staged, outcome.Kind);
            Assert.Equal("2", outcome.ServerVersion);
            Assert.Equal("published meanwhile", Staged(install, "a.txt"));
            Assert.Contains(log, line => line.StartsWith("Liste indirme sirasinda degisti", StringComparison.Ordinal));
        }

        [Fact]
        public void FailsWhenTheFileDoesNotMatchAnUnchangedList()
        {
            string install = TestSupport.InstallFolder(mirror.Url);
            mirror.Text("a.txt", "expected");
            mirror.Manifest("2", "a.txt");
            mirror.Text("a.txt", "something else");

            UpdateOutcome outcome = Run(install);

            Assert.Equal(UpdateOutcomeKind.Failed, outcome.Kind);
            Assert.IsType<InvalidDataException>(outcome.Error.InnerException);
            Assert.Equal(UpdateFailureKind.UnexpectedContent, UpdateFailureExplainer.Explain(outcome.Error.InnerException).Kind);
        }

        [Fact]
        public void RunsUpdateIniBeforeStepsAndStagesAfterStepsWithGuardRefusals()
        {
            string install = TestSupport.InstallFolder(mirror.Url);
            mirror.Text("a.txt", "a");
            mirror.Manifest("2", "a.txt");
            mirror.Text("update.ini", "[BeforeUpdate.Rename]\nold.txt=Game/renamed.txt\n"
                + "[BeforeUpdate.Delete]\nnewupdater.ini=\n../outside.txt=\n"
                + "[BeforeUpdate.DeleteFolderIfEmpty]\nGame/Library=\n"
                + "[AfterUpdate.DeleteFolder]\nGame/Old=\n");
            mirror.Text("preupdateexec", "[Delete]\nlegacy.txt=\n");
            TestSupport.Write(install, "old.txt", "renamed");
            TestSupport.Write(install, "legacy.txt", "kept");
            Directory.CreateDirectory(Path.Combine(install, "Game/Library/Saved Games"));
            Directory.CreateDirectory(Path.Combine(install, "Game/Library/Old"));

            Assert.Equal(UpdateOutcomeKind.Staged, Run(install).Kind);

            Assert.True(Directory.Exists(Path.Combine(install, "Game/Library/Saved Games")));
            Assert.False(Directory.Exists(Path.Combine(install, "Game/Library/Old")));
            Assert.Equal("renamed", File.ReadAllText(Path.Combine(install, "Game/renamed.txt")));
            Assert.True(File.Exists(Path.Combine(install, "newupdater.ini")));
            Assert.True(File.Exists(Path.Combine(install, "legacy.txt")));
            Assert.Contains(log, line => line.Contains("REDDEDILDI Delete newupdater.ini (korunan yol"));
            Assert.Contains(log, line => line.Contains("REDDEDILDI Delete ../outside.txt (guvensiz yol"));
            Assert.Equal("[DeleteFolder]\r\nGame/Old=\r\n", Staged(install, "caldenia-after-update.ini"));
        }

        [Fact]
        public void RunsLegacyScriptsWithoutUpdateIni()
        {
            string install = TestSupport.InstallFolder(mirror.Url);
            mirror.Text("a.txt", "a");
            mirror.Manifest("2", "a.txt");
            mirror.Text("preupdateexec", "[CreateFolder]\nGame/Cache=\n");
            mirror.Text("updateexec", "[Delete]\nGame/after.txt=\n");

            Assert.Equal(UpdateOutcomeKind.Staged, Run(install).Kind);

            Assert.True(Directory.Exists(Path.Combine(install, "Game/Cache")));
            Assert.Equal("[Delete]\r\nGame/after.txt=\r\n", Staged(install, "caldenia-after-update.ini"));
        }

        [Theory]
        [InlineData(404, null, UpdateFailureKind.ManifestNotFound)]
        [InlineData(429, null, UpdateFailureKind.RateLimited)]
        [InlineData(503, null, UpdateFailureKind.ServerUnavailable)]
        [InlineData(403, "challenge", UpdateFailureKind.SecurityCheck)]
        [InlineData(403, null, UpdateFailureKind.ServerRejected)]
        public void ClassifiesHttpAnswersWithTheirReference(int status, string mitigated, UpdateFailureKind kind)
        {
            mirror.Intercept = context =>
            {
                context.Response.AddHeader("CF-Ray", "8f1a2b3c4d-IST");
                if (mitigated != null)
                {
                    context.Response.AddHeader("cf-mitigated", mitigated);
                }
                TestMirror.Send(context, status, new byte[0]);
                return true;
            };

            Exception cause = Run(TestSupport.InstallFolder(mirror.Url)).Error.InnerException;

            Assert.Equal(kind, UpdateFailureExplainer.Explain(cause).Kind);
            string[] lines = UpdateFailureExplainer.ExplainForUser(cause).Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            Assert.Equal("Cozum icin sirasiyla deneyin:", lines[1]);
            Assert.StartsWith("1) ", lines[2]);
            Assert.Equal("Hata kodu: HTTP " + status + "  -  Cloudflare Ray: 8f1a2b3c4d-IST", lines.Last());
        }

        [Theory]
        [InlineData("<html><title>Güvenli İnternet</title>Bu siteye erisim engellenmistir</html>", UpdateFailureKind.TurkTelekomFamilyFilter)]
        [InlineData("<html><title>Just a moment...</title><script src=/cdn-cgi/challenge-platform/x></script></html>", UpdateFailureKind.SecurityCheck)]
        [InlineData("<html><body>Bu siteye erisim engellenmistir.</body></html>", UpdateFailureKind.ContentFilter)]
        [InlineData("<html><body>Kaspersky Internet Security: sayfa acilamadi</body></html>", UpdateFailureKind.ProxyOrAntivirus)]
        [InlineData("<!DOCTYPE html><html><body>Otel Wi-Fi giris</body></html>", UpdateFailureKind.IspInterception)]
        [InlineData("PK\u0003\u0004 garbage", UpdateFailureKind.UnexpectedContent)]
        public void ClassifiesWhatCameBackInsteadOfTheVersionFile(string body, UpdateFailureKind kind)
        {
            mirror.Text("version", body);

            Exception cause = Run(TestSupport.InstallFolder(mirror.Url)).Error.InnerException;

            Assert.IsType<InvalidVersionFileException>(cause);
            Assert.Equal(kind, UpdateFailureExplainer.Explain(cause).Kind);
            Assert.Equal(UpdateFailureExplainer.Explain(cause).ToUserText(), UpdateFailureExplainer.ExplainForUser(cause));
        }

        public static IEnumerable<object[]> LocalErrors()
        {
            yield return new object[] { new WebException("dns", WebExceptionStatus.NameResolutionFailure), UpdateFailureKind.DnsFailure };
            yield return new object[] { new WebException("proxy", WebExceptionStatus.ProxyNameResolutionFailure), UpdateFailureKind.ProxyOrAntivirus };
            yield return new object[] { new WebException("tls", WebExceptionStatus.TrustFailure), UpdateFailureKind.SecureChannelFailure };
            yield return new object[] { new WebException("send", new AuthenticationException("handshake")), UpdateFailureKind.SecureChannelFailure };
            yield return new object[] { new IOException("read", new SocketException((int)SocketError.ConnectionReset)), UpdateFailureKind.ConnectionFailure };
            yield return new object[] { new DownloadStalledException("http://127.0.0.1/a", 19000, new IOException()), UpdateFailureKind.ConnectionFailure };
            yield return new object[] { new InvalidManifestException("bozuk"), UpdateFailureKind.UnexpectedContent };
            yield return new object[] { new UnauthorizedAccessException("denied"), UpdateFailureKind.LocalFileAccess };
            yield return new object[] { new InvalidOperationException("other"), UpdateFailureKind.Unknown };
        }

        [Theory]
        [MemberData(nameof(LocalErrors))]
        public void ClassifiesErrorsWithoutAnHttpAnswer(Exception error, UpdateFailureKind kind)
        {
            Assert.Equal(kind, UpdateFailureExplainer.Explain(error).Kind);
            Assert.Equal(UpdateFailureExplainer.Explain(error).ToUserText(), UpdateFailureExplainer.ExplainForUser(error));
        }

        [Fact]
        public void ClassifiesARefusedConnection()
        {
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int port = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();

            UpdateOutcome outcome = Run(TestSupport.InstallFolder("http://127.0.0.1:" + port + "/"));

            Assert.Equal(UpdateFailureKind.ConnectionFailure, UpdateFailureExplainer.Explain(outcome.Error.InnerException).Kind);
        }
    }
}
