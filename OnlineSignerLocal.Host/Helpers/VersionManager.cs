/*
 * Reports the installed version and polls an update server for a newer one. Check starts a timer
 * that fires at once and then periodically, and each tick compares the version string downloaded
 * from the server with the local version file. When the server's version is newer, the timer is
 * paused and the user is asked: yes stops the web host, starts the updater elevated and kills this
 * process, while no disposes the timer and ends all later checks.
 */
using OnlineSignerLocal.Common.Helpers;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using LogManager;

namespace OnlineSignerLocal.Host.Helpers
{
    public static class VersionManager
    {
        /// <summary>
        /// Lock that lets only one tick run at a time, since timer callbacks can overlap.
        /// </summary>
        private static readonly object _object = new object();
        private static readonly string ftpUrl = ConfigHelper.Instance.GetAppSetting("UpdaterConfiguration", "FtpUrl");

        private static readonly string defaultVersion = ConfigHelper.Instance.GetAppSetting("HostConfiguration", "DefaultVersion");
        /// <summary>
        /// Set once the user declines an update; any tick still queued then returns at once.
        /// </summary>
        private static bool dontCheck;
        private static System.Threading.Timer timer;

        /// <summary>
        /// The period setting is in seconds and multiplied by 1000 for milliseconds, e.g. 3600
        /// gives an hourly check. Due time 0 runs the first check at once, and the timer is kept in
        /// a field so the callback can pause or dispose it.
        /// </summary>
        public static void Check() => timer = new System.Threading.Timer(Check, null, 0, 1000 * Convert.ToInt32(ConfigHelper.Instance.GetAppSetting("HostConfiguration", "CheckUpdatePeriod")));

        /// <summary>
        /// Reads version.v beside the executing assembly and returns its text unchanged, or the
        /// DefaultVersion setting when the file is absent.
        /// </summary>
        public static string GetFullVersion()
        {
            string VersionFilePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "version.v");
            if (File.Exists(VersionFilePath))
            {
                return File.ReadAllText(VersionFilePath);
            }
            return defaultVersion;
        }

        public static void SetVersion()
        {
            AssemblyManager.SetVersion(Assembly.GetEntryAssembly().GetName().Version);
            LoggerFormat.StoreLogs($"Sync Version with Register...", LogLevel.INFO);
        }

        private static void Check(object state)
        {
            lock (_object)
            {
                try
                {
                    if (dontCheck)
                    {
                        return;
                    }

                    LoggerFormat.StoreLogs($"Checking Version ....", LogLevel.INFO);

                    var version = string.Empty;

                    using (WebClient client = new WebClient())
                    {
                        // A failed download throws into the catch below, which only logs it, so
                        // the next tick tries again.
                        version = client.DownloadString(Path.Combine(ftpUrl, ConfigHelper.Instance.GetAppSetting("UpdaterConfiguration", "VersionFileName")));
                    }

                    if (version == null)
                    {
                        string currentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                        string versionFilePath = Path.Combine(currentDirectory, ConfigHelper.Instance.GetAppSetting("UpdaterConfiguration", "VersionFileName"));
                        version = File.ReadAllText(versionFilePath);
                    }

                    LoggerFormat.StoreLogs("Server Version  : " + version, LogLevel.INFO);

                    var currentDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    var currentPath = Assembly.GetExecutingAssembly().Location;
                    var versionFile = Path.Combine(currentDir, ConfigHelper.Instance.GetAppSetting("UpdaterConfiguration", "VersionFileName"));

                    // A missing local version file is created holding DefaultVersion, so a first
                    // run compares the server's version against that value.
                    if (!File.Exists(versionFile))
                    {
                        using (FileStream fl = new FileStream(versionFile, FileMode.OpenOrCreate, FileAccess.ReadWrite))
                        {
                            using (StreamWriter wr = new StreamWriter(fl))
                            {
                                wr.Write(defaultVersion);
                            }
                        }
                    }

                    string currentVersion = File.ReadAllText(versionFile);

                    // Both strings must parse as System.Version, or the tick throws and is only
                    // logged. Parts compare as numbers, e.g. 1.10.0 is newer than 1.9.5.
                    var verNumFrVer = new Version(version);
                    var verNumCurVer = new Version(currentVersion);

                    if (verNumFrVer > verNumCurVer)
                    {
                        // Pausing the timer stops more ticks from queuing behind the lock while
                        // the dialog waits for an answer.
                        timer.Change(Timeout.Infinite, Timeout.Infinite);
                        var res = MessageBox.Show("Yeni versiya mövcuddur. Yeniləmək istəyirsiniz? \nVersion: " + version, "Onlayn İmzalayıcı yenilənmə", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                        if (res == DialogResult.Yes)
                        {
                            timer.Dispose();

                            // Stop Hosting
                            HostStartup.StopHosting();

                            // The arguments are separated by spaces, so spaces inside each value
                            // are replaced by the token %20% to keep it a single argument; the
                            // runas verb requests elevation.
                            Process pr = new Process();
                            pr.StartInfo = new ProcessStartInfo(Path.Combine(currentDir, ConfigHelper.Instance.GetAppSetting("UpdaterConfiguration", "UpdaterExeFileName")),
                                ftpUrl.Replace(" ", "%20%") + " " +
                                currentDir.Replace(" ", "%20%") + " " +
                                ConfigHelper.Instance.GetAppSetting("UpdaterConfiguration", "UpdateFolderName").Replace(" ", "%20%") + " " +
                                currentPath.Replace(" ", "%20%") + " " +
                                ConfigHelper.Instance.GetAppSetting("UpdaterConfiguration", "UpdateUpdFileName").Replace(" ", "%20%"))
                            { Verb = "runas" };
                            pr.Start();

                            // Ends this process at once, skipping the form's normal shutdown.
                            Process.GetCurrentProcess().Kill();
                        }
                        else
                        {
                            timer.Dispose();
                            dontCheck = true;
                        }
                    }
                    else
                    {
                        LoggerFormat.StoreLogs($"Version is up to date ", LogLevel.INFO);
                    }

                    LoggerFormat.StoreLogs("Current version  : " + currentVersion, LogLevel.INFO);
                }
                catch (Exception ex)
                {
                    // Every failure, such as an unreachable server or a bad version string, is
                    // logged at INFO and swallowed, so the timer keeps running.
                    LoggerFormat.StoreLogs($"{ex}", LogLevel.INFO);
                }
            }
        }
    }
}
