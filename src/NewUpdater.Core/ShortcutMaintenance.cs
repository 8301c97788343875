/*
 * Repairs desktop shortcuts through the WScript.Shell COM object using late-bound reflection
 * calls. Run creates the shell and releases it afterwards. Apply reads every .lnk on the user and
 * common desktops, asks ShortcutRepair.Plan what to change, re-aims stale shortcuts, creates one
 * when none matches, and then removes the legacy launcher files. Creation and legacy deletion both
 * require the new launcher to exist on disk, so the old launcher is not removed unless its
 * replacement is present. Failures of the listed COM, IO and access types are logged and end the
 * repair; other exceptions propagate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Caldenia.NewUpdater.Core
{
    /// <summary>
    /// Keeps the desktop shortcut pointed at <c>CaldeniaClient.exe</c> and removes
    /// the old <c>Caldenia.exe</c> launcher from installs that predate the rename.
    /// </summary>
    public static class ShortcutMaintenance
    {
        private const string ShellProgId = "WScript.Shell";

        public static void Run(string installDirectory, UpdateLog log)
        {
            try
            {
                Type shellType = Type.GetTypeFromProgID(ShellProgId);
                // GetTypeFromProgID returns null when the ProgID is not registered; then no repair
                // is attempted and nothing is logged.
                if (shellType == null)
                {
                    return;
                }

                object shell = Activator.CreateInstance(shellType);
                try
                {
                    Apply(installDirectory, shell, log);
                }
                finally
                {
                    // Released even when Apply throws, so the COM reference does not outlive this
                    // call.
                    Marshal.ReleaseComObject(shell);
                }
            }
            catch (Exception exception) when (exception is COMException
                || exception is IOException
                || exception is UnauthorizedAccessException
                || exception is TargetInvocationException
                || exception is MemberAccessException
                || exception is NotImplementedException)
            {
                // Only the message is logged; shortcuts saved before the failure stay changed.
                log.Write("Shortcut", "Kisayol duzeltilemedi: " + exception.Message);
            }
        }

        private static void Apply(string installDirectory, object shell, UpdateLog log)
        {
            ShortcutRepairPlan plan = ShortcutRepair.Plan(installDirectory, ReadDesktopShortcuts(shell));
            // The target that every repointed or created shortcut receives; it also serves as the
            // existence check below.
            string launcher = Path.Combine(installDirectory, ShortcutRepair.ClientLauncherExe);

            foreach (string path in plan.ToRepoint)
            {
                // Each save writes target, working directory and icon, and the working directory
                // becomes the install folder.
                Save(shell, path, launcher, installDirectory);
                log.Write("Shortcut", "Kisayol " + ShortcutRepair.ClientLauncherExe + "'ye cevrildi: " + path);
            }

            // No new shortcut is created for a launcher that is not installed.
            if (plan.ShouldCreate && File.Exists(launcher))
            {
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                string shortcut = Path.Combine(desktop, ShortcutRepair.ShortcutName + ".lnk");
                Save(shell, shortcut, launcher, installDirectory);
                log.Write("Shortcut", "Masaustu kisayolu olusturuldu: " + shortcut);
            }

            if (plan.ShouldDeleteLegacyLauncher && File.Exists(launcher))
            {
                DeleteLegacyLauncher(installDirectory, log);
            }
        }

        private static void DeleteLegacyLauncher(string installDirectory, UpdateLog log)
        {
            // The executable and its .config file are deleted independently; a failure on one is
            // logged and the other is still tried.
            foreach (string name in new[] { ShortcutRepair.LegacyLauncherExe, ShortcutRepair.LegacyLauncherExe + ".config" })
            {
                string path = Path.Combine(installDirectory, name);
                if (File.Exists(path))
                {
                    try
                    {
                        File.Delete(path);
                        log.Write("Shortcut", "Eski baslatici silindi: " + name);
                    }
                    catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
                    {
                        log.Write("Shortcut", "Eski baslatici silinemedi (sonraki acilista tekrar): " + name + " (" + exception.Message + ")");
                    }
                }
            }
        }

        /// <summary>Reads only shortcuts that already exist, on both the per-user and all-users desktop.</summary>
        private static IEnumerable<ShortcutInfo> ReadDesktopShortcuts(object shell)
        {
            var shortcuts = new List<ShortcutInfo>();
            var folders = new[]
            {
                Environment.SpecialFolder.DesktopDirectory,
                Environment.SpecialFolder.CommonDesktopDirectory
            };

            foreach (Environment.SpecialFolder folder in folders)
            {
                string desktop = Environment.GetFolderPath(folder);
                // GetFolderPath returns an empty string for a folder with no path on this machine,
                // so such folders are skipped along with missing ones.
                if (desktop.Length == 0 || !Directory.Exists(desktop))
                {
                    continue;
                }

                foreach (string path in Directory.GetFiles(desktop, "*.lnk"))
                {
                    // CreateShortcut on an existing path loads that shortcut; the returned object
                    // is released by Property, not here.
                    object link = Open(shell, path);
                    shortcuts.Add(new ShortcutInfo(path, Property(link, "TargetPath")));
                }
            }

            return shortcuts;
        }

        /// <summary>
        /// Writes target and working directory together. A shortcut whose
        /// working directory is stale is still broken even when its target is
        /// right, so both move as one.
        /// </summary>
        private static void Save(object shell, string path, string target, string workingDirectory)
        {
            object link = Open(shell, path);
            try
            {
                SetProperty(link, "TargetPath", target);
                SetProperty(link, "WorkingDirectory", workingDirectory);
                // ",0" selects the first icon resource in the launcher executable.
                SetProperty(link, "IconLocation", target + ",0");
                // Nothing reaches disk until Save; the properties above only change the in-memory
                // shortcut.
                link.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
            }
            finally
            {
                Marshal.ReleaseComObject(link);
            }
        }

        private static object Open(object shell, string path)
        {
            // For a path with no file yet, the returned object is a new shortcut that Save then
            // creates.
            return shell.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path });
        }

        private static string Property(object link, string name)
        {
            try
            {
                // A null or non-string value becomes empty, which the planner treats as pointing
                // nowhere.
                return link.GetType().InvokeMember(name, BindingFlags.GetProperty, null, link, null) as string ?? string.Empty;
            }
            finally
            {
                // Releases the link it was given, so callers must not use it afterwards;
                // ReadDesktopShortcuts relies on this to free every shortcut it opens.
                Marshal.ReleaseComObject(link);
            }
        }

        private static void SetProperty(object link, string name, string value)
        {
            link.GetType().InvokeMember(name, BindingFlags.SetProperty, null, link, new object[] { value });
        }
    }
}
