/*
 * Wraps one WebClient that fetches the update list as a string and downloads files synchronously
 * by blocking on the async download. The progress handler passed to the constructor receives that
 * client's progress events, and file size is read with a separate short-lived client.
 */
using System;
using System.Net;

namespace Updater
{
    public class Downloader : IDownloader
    {
        private readonly WebClient _webClient;

        private bool disposed = false;

        public Downloader(DownloadProgressChangedEventHandler downloadProgressChangedEventHandler)
        {
            _webClient = new WebClient();
            _webClient.DownloadProgressChanged += downloadProgressChangedEventHandler;
        }

        public string DownloadUDP(string udpFileUrl)
            => _webClient.DownloadString(udpFileUrl);

        public void DowloadFile(string fileUrl, string destinationFileUrl)
            => _webClient.DownloadFileTaskAsync(fileUrl, destinationFileUrl).Wait();

        public long GetDownloadableFileSize(string fileUrl)
        {
            long fileSize = 0;
            // Opens the response only to read its headers. A missing Content-Length converts from
            // null to 0.
            using (var webClient = new WebClient())
            {
                webClient.OpenRead(fileUrl).Close();
                fileSize = Convert.ToInt64(webClient.ResponseHeaders["Content-Length"]);
            }

            return fileSize;
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls release the shared client only once.
            if (!disposed)
            {
                if (disposing)
                {
                    _webClient.Dispose();
                }
            }

            disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

    }
}
