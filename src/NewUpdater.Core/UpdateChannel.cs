using System;
using System.IO;

namespace Caldenia.NewUpdater.Core
{
    /// <summary>
    /// Dev builds live in files/dev/ on the mirrors.
    ///
    /// The flag is read from Runtime/State/update-channel.ini, with the install
    /// root's flat file as a fallback location. Without either file the
    /// classic channel is used.
    /// </summary>
    public static class UpdateChannel
    {
        public const string FileName = "update-channel.ini";
        public const string DevFolder = "dev/";

        private const string StateFolder = @"Runtime\State";
        private const string Section = "Update";

        /// <summary>
        /// Case-insensitive: the value is written by hand, and a mixed-case value must
        /// not silently disable the flag.
        /// </summary>
        public static bool IsDev(IniDocument ini)
        {
            return string.Equals(ini.Value(Section, "Channel", string.Empty), "dev", StringComparison.OrdinalIgnoreCase);
        }

        public static bool ReadIsDev(string installRoot)
        {
            string preferred = Path.Combine(installRoot, StateFolder, FileName);
            string path = File.Exists(preferred)
                ? preferred
                : Path.Combine(installRoot, FileName);
            try
            {
                return File.Exists(path)
                    && IsDev(IniDocument.Parse(File.ReadAllText(path)));
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                // A marker we cannot read is no reason to stop updating on a public client.
                return false;
            }
        }

        /// <summary>Appends the dev folder to the mirror's url for the dev channel.</summary>
        public static UpdateMirror ForChannel(UpdateMirror mirror, bool isDev)
        {
            if (!isDev)
            {
                return mirror;
            }

            return new UpdateMirror(mirror.Url + DevFolder, mirror.HostHeader);
        }
    }
}
