/*
 * Immutable progress snapshot for one file in a batch, with both fractions derived once here.
 * FileFraction stops at 0.99 until the caller marks the file complete, and a zero transfer size is
 * treated as 1.
 */
using System;

namespace Caldenia.NewUpdater.Core
{
    public sealed class FileDownloadProgress
    {
        public string Path { get; private set; }
        public int FileIndex { get; private set; }
        public int FileCount { get; private set; }
        public long DownloadedBytes { get; private set; }
        public double FileFraction { get; private set; }
        public double TotalFraction { get; private set; }
        public bool IsComplete { get; private set; }

        public FileDownloadProgress(string path, int index, int count, long downloaded, long transferSize, long finishedWeight, long fileWeight, long totalWeight, bool complete)
        {
            Path = path;
            FileIndex = index;
            FileCount = count;
            DownloadedBytes = Math.Max(0L, downloaded);
            IsComplete = complete;
            FileFraction = complete ? 1D : Math.Min(0.99, (double)DownloadedBytes / Math.Max(1L, transferSize));
            // The finished weight plus this file's weighted share gives the overall fraction. For
            // example, finished 300, fileWeight 100, FileFraction 0.5 and total 1000 gives (300 +
            // 50) / 1000 = 0.35, clamped to 0..1.
            TotalFraction = Math.Max(0D, Math.Min(1D, (finishedWeight + fileWeight * FileFraction) / Math.Max(1D, totalWeight)));
        }
    }
}
