/*
 * Builds the start info for a program in the install directory and, only for
 * Runtime\CaldeniaClient.exe, applies a graphics mode read from a small text file there.
 * SetCompatibilityEnabled writes that file. ReadMode reads it and falls back to a separate flag
 * file; Create and IsCompatibilityEnabled both go through ReadMode, so they agree on which modes
 * count as compatibility.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Caldenia.NewUpdater.Core
{
    /// <summary>
    /// Applies the graphics mode chosen by the user to the main client process by setting
    /// Qt rendering environment variables.
    /// </summary>
    public static class GraphicsLaunchPolicy
    {
        public const string SoftwareFlag = "caldenia-software-rendering.flag";
        public const string GraphicsModeFile = "caldenia-graphics-mode.txt";

        public static ProcessStartInfo Create(string installDirectory, string exeName, string arguments)
        {
            string target = Path.GetFullPath(Path.Combine(installDirectory, exeName));
            var start = new ProcessStartInfo(target, arguments ?? string.Empty)
            {
                WorkingDirectory = Path.GetDirectoryName(target),
                UseShellExecute = true
            };
            string mainClient = Path.GetFullPath(Path.Combine(installDirectory, "Runtime\\CaldeniaClient.exe"));
            // Full paths make the comparison ignore '..' segments and letter case. Any other
            // program starts through the shell with no variable changes.
            if (!string.Equals(target, mainClient, StringComparison.OrdinalIgnoreCase))
            {
                return start;
            }
            string mode = ReadMode(installDirectory);
            // 'default' blanks the Qt rendering variables so values inherited from the updater
            // don't reach the client. EnvironmentVariables is only applied when UseShellExecute is
            // off.
            if (mode == "default")
            {
                start.UseShellExecute = false;
                foreach (string variable in new[] { "QT_OPENGL", "QT_ANGLE_PLATFORM", "QT_QUICK_BACKEND", "QSG_RHI", "QSG_RHI_BACKEND" })
                {
                    start.EnvironmentVariables[variable] = string.Empty;
                }
                return start;
            }
            // angle-warp sets QT_OPENGL=angle and QT_ANGLE_PLATFORM=warp, and angle-warp-basic
            // also sets QT_QUICK_BACKEND=software. software sets QT_OPENGL and QT_QUICK_BACKEND to
            // software. Any other text, including an empty mode, changes nothing.
            if (mode == "angle-warp" || mode == "angle-warp-basic" || mode == "software")
            {
                start.UseShellExecute = false;
                bool angle = mode != "software";
                start.EnvironmentVariables["QT_QUICK_BACKEND"] = mode == "angle-warp" ? string.Empty : "software";
                start.EnvironmentVariables["QT_OPENGL"] = angle ? "angle" : "software";
                start.EnvironmentVariables["QT_ANGLE_PLATFORM"] = angle ? "warp" : string.Empty;
                start.EnvironmentVariables["QSG_RHI"] = string.Empty;
                start.EnvironmentVariables["QSG_RHI_BACKEND"] = string.Empty;
            }
            return start;
        }

        public static bool IsCompatibilityEnabled(string directory)
        {
            string mode = ReadMode(directory);
            return mode == "angle-warp" || mode == "angle-warp-basic" || mode == "software";
        }

        public static void SetCompatibilityEnabled(string directory, bool enabled)
        {
            string finalPath = Path.Combine(directory, GraphicsModeFile);
            // A GUID-named temp file is written and then swapped in. File.Replace requires an
            // existing destination, so the first write uses Move, and the finally removes the temp
            // only if neither step consumed it.
            string temp = finalPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temp, enabled ? "angle-warp" : "default");
                if (File.Exists(finalPath))
                {
                    File.Replace(temp, finalPath, null);
                }
                else
                {
                    File.Move(temp, finalPath);
                }
            }
            finally
            {
                if (File.Exists(temp))
                {
                    File.Delete(temp);
                }
            }
        }

        private static string ReadMode(string directory)
        {
            string path = Path.Combine(directory, GraphicsModeFile);
            try
            {
                if (File.Exists(path))
                {
                    // An oversized mode file counts as unknown text rather than being read.
                    if (new FileInfo(path).Length > 64)
                    {
                        return string.Empty;
                    }
                    return File.ReadAllText(path).Trim();
                }
                // The flag file only matters when no mode file exists, and then it selects
                // software mode.
                return File.Exists(Path.Combine(directory, SoftwareFlag)) ? "software" : string.Empty;
            }
            catch (IOException)
            {
                return string.Empty;
            }
            catch (UnauthorizedAccessException)
            {
                return string.Empty;
            }
        }
    }
}
