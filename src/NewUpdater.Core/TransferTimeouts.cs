using System;

namespace Caldenia.NewUpdater.Core
{
    /// <summary>
    /// Connect, read and stall limits for a transfer. The stall limit lets the
    /// watchdog abort a silent connection before the read timeout fires.
    /// </summary>
    public sealed class TransferTimeouts
    {
        public TransferTimeouts(int connectMs, int readMs, int stallMs)
        {
            // A zero stall limit would make the watchdog poll with no wait between checks.
            if (connectMs <= 0 || readMs <= 0 || stallMs <= 0)
            {
                throw new ArgumentOutOfRangeException("connectMs", "Sure sinirlari pozitif olmali.");
            }

            ConnectMs = connectMs;
            ReadMs = readMs;
            StallMs = stallMs;
        }

        public int ConnectMs { get; }
        public int ReadMs { get; }
        public int StallMs { get; }

        /// <summary>
        /// The stall limit, 19 s, sits below the 60 s read timeout, so a silent connection is
        /// caught by the watchdog first.
        /// </summary>
        public static readonly TransferTimeouts Default = new TransferTimeouts(
            connectMs: 30000,
            readMs: 60000,
            stallMs: 19000);

        /// <summary>Same read and stall limits, a different connect timeout.</summary>
        public static TransferTimeouts WithConnect(int connectMs)
        {
            return new TransferTimeouts(connectMs, Default.ReadMs, Default.StallMs);
        }
    }
}
