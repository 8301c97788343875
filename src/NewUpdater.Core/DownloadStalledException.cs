using System;
using System.IO;

namespace Caldenia.NewUpdater.Core
{
    /// <summary>
    /// A download that opened fine but stopped receiving data for longer than
    /// the watchdog allows.
    /// </summary>
    public sealed class DownloadStalledException : IOException
    {
        /// <summary>
        /// Integer division: a 19000 ms limit reads as 19 seconds, and any limit under 1000 ms
        /// reads as 0.
        /// </summary>
        public DownloadStalledException(string url, int stallMs, Exception inner)
            : base("Indirme " + stallMs / 1000 + " sn boyunca ilerlemedi: " + url, inner)
        {
        }
    }
}
