/*
 * Brings a local folder up to date from a remote list. It downloads an XML list of files with
 * checksums and keeps the entries whose name, extension and MD5 checksum match no file in the
 * check folder. It drops names that would land outside the destination folder, then downloads the
 * rest one by one. During each download, progress events redraw a five-row console block, so
 * UpdateFiles and the progress handler share the index and row-offset fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Xml;

namespace Updater
{
    public class FileUpdater : IDisposable
    {
        private readonly string _ftpUrl;
        private readonly string _checkFolder;
        private readonly string _destinationFolder;
        private readonly string _updFileName;

        private readonly IDownloader _downloader;
        private readonly object _lock = new object();

        private bool disposed = false;

        /// <summary>
        /// Last drawn percentage for the current file. It is reset to 0 before each download, so
        /// the handler's 100% check only applies to the file in progress.
        /// </summary>
        private int percentage = 0;
        /// <summary>
        /// Row offset of the current block. It starts at 1 and grows by 5 per file, and with index
        /// added the blocks start at rows 1, 7, 13 and so on.
        /// </summary>
        private int fileDetailtsLength = 1;

        /// <summary>
        /// A field rather than a loop local, so the progress handler knows which block to draw
        /// into.
        /// </summary>
        private int index = 0;

        public FileUpdater(string ftpUrl, string checkFolder, string destinationFolder, string updFileName, IDownloader downloader = null)
        {
            _ftpUrl = ftpUrl;
            _checkFolder = checkFolder;
            _destinationFolder = destinationFolder;
            _updFileName = updFileName;
            // When no downloader is given, the created one reports progress to
            // DownloadProgressChanged, which draws the console bars.
            _downloader = downloader ?? new Downloader(DownloadProgressChanged);
        }

        public void UpdateFiles()
        {
            var missingFiles = GetFilesName();

            for (index = 0; index < missingFiles.Count; index++)
            {
                //Output
                percentage = 0;
                CustomConsole.SetPositionAndWrite(0, index + fileDetailtsLength, missingFiles[index], true, true); //File Name
                CustomConsole.SetPositionAndWrite(0, index + fileDetailtsLength + 1, "0%", false, false); //Percentage
                var line = new string('-', 52);
                CustomConsole.SetPositionAndWrite(0, index + fileDetailtsLength + 2, line, false, false); //Line(-)
                CustomConsole.SetPositionAndWrite(0, index + fileDetailtsLength + 3, "|", false, false); //Bar |
                CustomConsole.SetPositionAndWrite(51, index + fileDetailtsLength + 3, "|", false, false); //Bar |
                CustomConsole.SetPositionAndWrite(0, index + fileDetailtsLength + 4, line, false, false);

                // Blocks until the file is written, and progress events fire during this call,
                // drawing into the block just laid out.
                _downloader.DowloadFile($@"{Path.Combine(_ftpUrl, missingFiles[index])}", $@"{Path.Combine(_destinationFolder, missingFiles[index])}");

                if (index != missingFiles.Count - 1)
                {
                    Thread.Sleep(1000);
                }

                fileDetailtsLength += 5;
            }
        }

        //Get all file names which are missing or changed in the check folder
        private List<string> GetFilesName()
        {
            // Top-level files only. The extension is kept without its dot, so "app.exe" becomes
            // Name "app" and Type "exe", while a file with no extension gets an empty Type.
            var oldFiles = Directory.GetFiles(_checkFolder)
                                        .ToList()
                                        .Select(file => new FileDetail()
                                        {
                                            Name = Path.GetFileNameWithoutExtension(file),
                                            Type = Path.HasExtension(file) ? Path.GetExtension(file).Remove(0, 1) : string.Empty,
                                            CheckSum = Convert.ToBase64String(MD5.Create().ComputeHash(File.ReadAllBytes(file)))
                                        }).ToList();

            // An entry is needed unless some local file matches all three fields. Names are
            // rebuilt with a dot only when Type is non-empty.
            return GetUdpFile().Files.Where(x => !oldFiles.Any(a => a.Name == x.Name && a.Type == x.Type && a.CheckSum == x.CheckSum))
                                    .Select(s => $@"{s.Name}{(s.Type == string.Empty ? s.Type : $@".{s.Type}")}")
                                    .Where(IsInsideDestinationFolder)
                                    .ToList();
        }

        //Check that a file name resolves to a path inside the destination folder
        private bool IsInsideDestinationFolder(string fileName)
        {
            // An empty destination means the current directory. The trailing separator stops a
            // sibling such as "C:\app2" from passing as inside "C:\app".
            var baseFolder = Path.GetFullPath(string.IsNullOrEmpty(_destinationFolder) ? "." : _destinationFolder);
            if (!baseFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
                baseFolder += Path.DirectorySeparatorChar;

            var target = Path.GetFullPath(Path.Combine(baseFolder, fileName));
            // For base "C:\app\", "..\x.dll" resolves to "C:\x.dll" and is rejected. The
            // comparison ignores case.
            return target.StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase);
        }

        //Download and load udp file
        private Udp GetUdpFile()
        {
            var udp = new XmlDocument();
            udp.LoadXml(_downloader.DownloadUDP($@"{Path.Combine(_ftpUrl, _updFileName)}"));
            var root = udp.DocumentElement;

            var files = new List<FileDetail>();
            // A child node without a checksum, name or type attribute throws a
            // NullReferenceException when its Value is read.
            root.ChildNodes.ForEach<XmlNode>(xmlNode => files.Add(new FileDetail()
            {
                CheckSum = xmlNode.Attributes["checksum"].Value,
                Name = xmlNode.Attributes["name"].Value,
                Type = xmlNode.Attributes["type"].Value
            }));

            return new Udp() { ReleaseDate = root.Attributes["releasedate"].Value, Files = files };
        }

        private string FormatBytes(long bytes)
        {
            double source = bytes;
            // Builds a format such as "{0:0.00}KB". For example, 1536 gives "1.50KB", and exactly
            // 1024 stays in bytes as "1024.00B".
            string result = "{0";
            string unit;

            if (source <= 1024)
                unit = "B";
            else if (source > 1024 && source < 1024*1024)
            {
                source = source / 1024;
                unit = "KB";
            }
            else if (source >= 1024 * 1024 && source < 1024 * 1024 * 1024)
            {
                source = source / (1024 * 1024);
                unit = "MB";
            }
            else
            {
                source = source / (1024 * 1024 * 1024);
                unit = "GB";
            }

            result += ":0.00}";
            result += unit;

            return string.Format(result, source);
        }

        private void DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // Keeps overlapping progress events from interleaving their console writes and the
            // percentage update.
            lock (_lock)
            {
                // After a file reaches 100%, later events are ignored, so the finished display is
                // not redrawn.
                if (percentage == 100)
                    return;

                // This row shows the percentage at column 0 and " total/received" from column 4.
                // The received value starts at the total's length plus 6, after the space, the
                // total and the slash.
                CustomConsole.SetPositionAndWrite(4, index + fileDetailtsLength + 1, $@" {FormatBytes(e.TotalBytesToReceive)}/", false, false);
                CustomConsole.SetPositionAndWrite(0, fileDetailtsLength + index + 1, $"{e.ProgressPercentage}%", false, false);
                CustomConsole.SetPositionAndWrite(FormatBytes(e.TotalBytesToReceive).Length + 6, fileDetailtsLength + index + 1, $"{FormatBytes(e.BytesReceived)}", true, false);
                // Draws half the percentage as pipes, so 100% fills columns 1 to 50 between the
                // borders at 0 and 51.
                CustomConsole.SetPositionAndWrite(1, fileDetailtsLength + index + 3, new string('|', e.ProgressPercentage / 2), false, false);
                percentage = e.ProgressPercentage;
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // Disposing the updater also disposes its downloader, including one that was
                    // passed in.
                    _downloader.Dispose();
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
