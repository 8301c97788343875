using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Caldenia.NewUpdater.Core;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Caldenia.NewUpdater.Tests
{
    /// <summary>A mirror on 127.0.0.1: serves Files with ETag and byte ranges, and records each request.</summary>
    internal sealed class TestMirror : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public readonly List<string> Requests = new List<string>();
        /// <summary>Answers a request itself when it returns true.</summary>
        public Func<HttpListenerContext, bool> Intercept;

        public TestMirror()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string Url { get; }

        public void Text(string path, string text)
        {
            Files[path] = Encoding.UTF8.GetBytes(text);
        }

        /// <summary>A version file for the given files, with their identities and sizes.</summary>
        public void Manifest(string version, params string[] paths)
        {
            Text("version", TestSupport.Manifest(version, paths.ToDictionary(path => path, path => Files[path])));
        }

        public string[] RequestsFor(string path)
        {
            lock (Requests)
            {
                return Requests.Where(request => request.StartsWith(path + " ", StringComparison.Ordinal)).ToArray();
            }
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Answer(context);
                }
                catch (Exception)
                {
                }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath.TrimStart('/'));
            lock (Requests)
            {
                Requests.Add(path + " range=" + context.Request.Headers["Range"] + " if-range=" + context.Request.Headers["If-Range"]);
            }
            if (Intercept != null && Intercept(context))
            {
                return;
            }
            byte[] data;
            if (!Files.TryGetValue(path, out data))
            {
                Send(context, 404, new byte[0]);
                return;
            }
            string etag = "\"" + TestSupport.Identity(data) + "\"";
            context.Response.AddHeader("ETag", etag);
            string range = context.Request.Headers["Range"];
            string ifRange = context.Request.Headers["If-Range"];
            if (range != null && (ifRange == null || ifRange == etag))
            {
                int from = int.Parse(range.Substring("bytes=".Length).TrimEnd('-'));
                if (from >= data.Length)
                {
                    Send(context, 416, new byte[0]);
                    return;
                }
                context.Response.AddHeader("Content-Range", "bytes " + from + "-" + (data.Length - 1) + "/" + data.Length);
                Send(context, 206, data.Skip(from).ToArray());
                return;
            }
            Send(context, 200, data);
        }

        public static void Send(HttpListenerContext context, int status, byte[] body)
        {
            context.Response.StatusCode = status;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        public void Dispose()
        {
            listener.Close();
        }
    }

    internal static class TestSupport
    {
        public static readonly string RepoRoot = FindRepoRoot();

        public static string Identity(byte[] data)
        {
            using (MD5 md5 = MD5.Create())
            {
                return FileIdentity.Of(md5.ComputeHash(data));
            }
        }

        public static string Manifest(string version, IDictionary<string, byte[]> files)
        {
            var text = new StringBuilder("[CaldeniaClient]\nVersion=" + version + "\n[FileVersions]\n");
            foreach (KeyValuePair<string, byte[]> file in files)
            {
                text.Append(file.Key).Append('=').Append(Identity(file.Value)).Append(',').Append(file.Value.Length / 1024 + 1).Append('\n');
            }
            return text.ToString();
        }

        /// <summary>An empty install folder whose newupdater.ini names the given mirrors.</summary>
        public static string InstallFolder(params string[] mirrors)
        {
            string directory = Path.Combine(Path.GetTempPath(), "caldenia-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            File.WriteAllText(Path.Combine(directory, UpdaterSettings.FileName),
                "[Updater]\n" + string.Concat(mirrors.Select(mirror => "Mirror=" + mirror + "\n")) + "RequestTimeoutMs=3000\n");
            return directory;
        }

        public static void Write(string directory, string path, string text)
        {
            string full = Path.Combine(directory, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllText(full, text);
        }

        /// <summary>
        /// The client stand-in built into the install folder: Runtime/CaldeniaClient.exe, which Mono
        /// starts for Runtime\CaldeniaClient.exe, and a link of that whole name for File.Exists.
        /// </summary>
        public static void InstallClient(string directory)
        {
            Directory.CreateDirectory(Path.Combine(directory, "Runtime"));
            Run("cc", "-o \"" + Path.Combine(directory, "Runtime/CaldeniaClient.exe") + "\" \""
                + Path.Combine(RepoRoot, "stubs/client/caldenia-client.c") + "\"");
            Run("ln", "-s Runtime/CaldeniaClient.exe \"" + Path.Combine(directory, "Runtime\\CaldeniaClient.exe") + "\"");
        }

        public static void CopySecondStage(string install)
        {
            foreach (string file in new[] { "NewSecondStageUpdater.exe", "Caldenia.NewUpdater.Core.dll" })
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(install, file), true);
            }
        }

        public static string[] ClientLog(string directory)
        {
            string path = Path.Combine(directory, "client-standin.log");
            return File.Exists(path) ? File.ReadAllLines(path) : new string[0];
        }

        /// <summary>Ends the stand-in clients started from this folder.</summary>
        public static void StopClients(string directory)
        {
            Run("pkill", "-f \"" + directory + "\"");
        }

        public static int Run(string file, string arguments, int timeoutMs = 60000)
        {
            using (Process process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false }))
            {
                if (!process.WaitForExit(timeoutMs))
                {
                    process.Kill();
                }
                return process.ExitCode;
            }
        }

        public static bool WaitUntil(Func<bool> condition, int timeoutMs = 15000)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.ElapsedMilliseconds > timeoutMs)
                {
                    return false;
                }
                System.Windows.Forms.Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        private static string FindRepoRoot()
        {
            string directory = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(directory, "Caldenia.slnx")))
            {
                directory = Path.GetDirectoryName(directory.TrimEnd(Path.DirectorySeparatorChar));
            }
            return directory;
        }
    }
}
