/*
 * Runs a background thread that measures time since the last Touch and invokes the stall action
 * once when that idle time reaches the limit. The idle clock starts at construction, so a transfer
 * that never delivers a first byte is covered too. The owner calls Touch from its read loop, reads
 * HasStalled to tell a watchdog abort from other failures, and disposes the watchdog to stop the
 * thread.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace Caldenia.NewUpdater.Core
{
    /// <summary>
    /// Aborts a download when received bytes stop advancing for the stall limit.
    /// Total transfer time keeps no ceiling.
    /// </summary>
    public sealed class StallWatchdog : IDisposable
    {
        private const int PollIntervalMs = 1000;

        private readonly Thread watcher;
        private readonly Stopwatch sinceLastData = Stopwatch.StartNew();
        private readonly ManualResetEvent stopSignal = new ManualResetEvent(false);
        private readonly int stallMs;
        private readonly Action onStall;
        private int hasStalled;

        public StallWatchdog(int stallMs, Action onStall)
        {
            this.stallMs = stallMs;
            this.onStall = onStall;
            watcher = new Thread(Watch) { IsBackground = true, Name = "DownloadStallWatchdog" };
            watcher.Start();
        }

        public bool HasStalled
        {
            get { return Thread.VolatileRead(ref hasStalled) == 1; }
        }

        /// <summary>Call from the read loop whenever bytes are received.</summary>
        public void Touch()
        {
            // Locked because Restart here and ElapsedMilliseconds on the watcher thread would
            // otherwise race.
            lock (sinceLastData)
            {
                sinceLastData.Restart();
            }
        }

        private void Watch()
        {
            // Wakes every second, or every stallMs if that is smaller; with 19,000 ms the stall
            // fires after 19 to about 20 seconds of silence. A set stop signal ends the loop.
            while (!stopSignal.WaitOne(Math.Min(PollIntervalMs, stallMs)))
            {
                long idle;
                lock (sinceLastData)
                {
                    idle = sinceLastData.ElapsedMilliseconds;
                }

                if (idle < stallMs)
                {
                    continue;
                }

                // Exchange makes the action run at most once, and the thread exits after the first
                // stall either way.
                if (Interlocked.Exchange(ref hasStalled, 1) == 0)
                {
                    onStall();
                }
                return;
            }
        }

        public void Dispose()
        {
            stopSignal.Set();
            if (watcher.IsAlive)
            {
                // Waits up to two seconds for the watcher, which normally wakes at once from the
                // signal.
                watcher.Join(2000);
            }
            stopSignal.Dispose();
        }
    }
}
