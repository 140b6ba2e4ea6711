using System;

namespace Updater
{
    /// <summary>
    /// Fetches the update list and the files named in it.
    /// </summary>
    public interface IDownloader : IDisposable
    {
        string DownloadUDP(string udpFileUrl);

        void DowloadFile(string fileUrl, string destinationFileUrl);

        long GetDownloadableFileSize(string fileUrl);
    }
}
