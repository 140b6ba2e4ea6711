using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Updater
{
    /// <summary>
    /// Started by the host's VersionManager with: ftpUrl currentDir UpdateFolderName currentPath
    /// UpdateUpdFileName, spaces sent as "%20%". Downloads the files of the update folder that are
    /// missing or changed in the program folder, then starts the program again.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 5)
            {
                Console.Error.WriteLine("usage: Updater.exe <ftpUrl> <programFolder> <updateFolderName> <programPath> <udpFileName>");
                return 2;
            }

            var arguments = args.Select(arg => arg.Replace("%20%", " ")).ToArray();
            var ftpUrl = arguments[0];
            var currentDir = arguments[1];
            var updateFolderName = arguments[2];
            var currentPath = arguments[3];
            var updFileName = arguments[4];

            if (!Console.IsOutputRedirected)
                Console.Clear();
            Console.WriteLine($"Updating {currentDir} from {Path.Combine(ftpUrl, updateFolderName)}");
            using (var fileUpdater = new FileUpdater(Path.Combine(ftpUrl, updateFolderName), currentDir, currentDir, updFileName))
            {
                fileUpdater.UpdateFiles();
            }

            Process.Start(currentPath);
            return 0;
        }
    }
}
