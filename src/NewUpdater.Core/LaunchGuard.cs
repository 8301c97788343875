using System;

namespace Caldenia.NewUpdater.Core
{
    /// <summary>
    /// Decides whether the updater was started by the launcher; a direct start is refused
    /// with a message pointing at the desktop shortcut.
    /// </summary>
    public static class LaunchGuard
    {
        public const string LauncherArgument = "--from-caldenia";
        public const string ClientLauncherArgument = "--from-launcher";
        public const string DirectStartTitle = "Caldenia Güncelleyici";

        public const string DirectStartMessage =
            "Caldenia'i masaüstündeki Caldenia kısayolundan başlatın.\n\n" +
            "Güncelleyici tek başına açılmaz; Caldenia güncellemeyi kontrol edip istemciyi kendisi açar.";

        /// <summary>True when one of the launcher arguments is present.</summary>
        public static bool IsStartedByLauncher(string[] args)
        {
            return args != null && Array.Exists(args, delegate(string arg)
            {
                return string.Equals(arg, LauncherArgument, StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(arg, ClientLauncherArgument, StringComparison.OrdinalIgnoreCase);
            });
        }
    }
}
