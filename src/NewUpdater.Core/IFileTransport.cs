using System;

namespace Caldenia.NewUpdater.Core
{
    public delegate void DownloadProgress(long downloadedBytes, long totalBytes);

    public interface IFileTransport
    {
        string GetText(UpdateMirror mirror, string url);

        void Download(UpdateMirror mirror, string url, string partPath, Action<long> progress);
    }
}
