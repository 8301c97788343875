/*
 * Starts a program from the install directory and, instead of throwing, returns false and logs
 * when the file is missing or Windows cannot start it. The start info comes from
 * GraphicsLaunchPolicy, so the main client may receive Qt rendering variables.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace Caldenia.NewUpdater.Core
{
    public sealed class ProcessLauncher
    {
        private readonly string installDirectory;
        private readonly UpdateLog log;

        public ProcessLauncher(string installDirectory, UpdateLog log)
        {
            this.installDirectory = installDirectory;
            this.log = log;
        }

        public bool Start(string exeName, string arguments)
        {
            string path = Path.Combine(installDirectory, exeName);
            if (!File.Exists(path))
            {
                log.Write("Launcher", "Bulunamadi: " + path);
                return false;
            }
            try
            {
                ProcessStartInfo start = GraphicsLaunchPolicy.Create(installDirectory, exeName, arguments);
                // Only the graphics branches turn shell execute off, so this logs the chosen
                // variables just in that case.
                if (!start.UseShellExecute)
                {
                    log.Write("Launcher", "Uyumlu grafik secimi dogrudan Qt surecine aktariliyor: " + start.FileName + " | QT_OPENGL=" + start.EnvironmentVariables["QT_OPENGL"] + " | QT_ANGLE_PLATFORM=" + start.EnvironmentVariables["QT_ANGLE_PLATFORM"]);
                }
                Process.Start(start);
                return true;
            }
            catch (Win32Exception ex)
            {
                log.Write("Launcher", "Acilamadi: " + path + " (" + ex.Message + ")");
                return false;
            }
        }

        public static string Quote(string value)
        {
            // Trailing backslashes are dropped so a directory path doesn't leave '\' right before
            // the closing quote. Embedded quotes are not escaped.
            return "\"" + value.TrimEnd('\\') + "\"";
        }
    }
}
