using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using OnlineSignerLocal.Common.Helpers;
using OnlineSignerLocal.Host.Helpers;
using Updater;
using Xunit;
using static OnlineSignerLocal.Tests.TestSupport;

namespace OnlineSignerLocal.Tests.Updater
{
    /// <summary>
    /// The Updater against the update server stand-in.
    /// </summary>
    [Collection(StandInsCollection.Name)]
    public class UpdaterTests
    {
        private readonly StandIns _standIns;

        public UpdaterTests(StandIns standIns) => _standIns = standIns;

        /// <summary>
        /// Serves an update of the given files (name, content) and returns the server's URL.
        /// </summary>
        Uri ServeUpdate(string root, params (string Name, string Content)[] files)
        {
            var source = Directory.CreateDirectory(Path.Combine(root, "source")).FullName;
            // The served update is prepared as version 1.0.1 and lists the files appended below.
            var args = $"{RepoFile("stubs/update-server/update-server.py")} prepare {Path.Combine(root, "served")} 1.0.1";
            foreach (var (name, content) in files)
            {
                File.WriteAllText(Path.Combine(source, name), content);
                args += " " + Path.Combine(source, name);
            }
            // Waits for the preparation to finish, so the served folder is complete before the
            // server starts.
            Process.Start("python3", args).WaitForExit();
            return _standIns.StartUpdateServer(Path.Combine(root, "served"));
        }

        [Fact]
        public void UpdaterDownloadsMissingAndChangedFilesThenStartsTheProgram()
        {
            var root = NewTempDir();
            var url = ServeUpdate(root, ("same.txt", "same"), ("changed.txt", "new"), ("missing.dll", "added"));
            var app = Directory.CreateDirectory(Path.Combine(root, "program folder")).FullName;
            File.WriteAllText(Path.Combine(app, "same.txt"), "same");
            File.WriteAllText(Path.Combine(app, "changed.txt"), "old");
            // A fixed old write time shows whether same.txt was rewritten. An identical file must
            // be left alone.
            var untouched = new DateTime(2020, 1, 1);
            File.SetLastWriteTime(Path.Combine(app, "same.txt"), untouched);
            var program = Path.Combine(app, "program.sh");
            // The program writes a marker beside itself, so its start can be observed.
            File.WriteAllText(program, "#!/bin/sh\necho started > \"$(dirname \"$0\")/started\"\n");
            Process.Start("chmod", $"+x \"{program}\"").WaitForExit();

            // as VersionManager starts it: spaces sent as %20%
            var updater = Process.Start(new ProcessStartInfo("mono", $"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Updater.exe")} " +
                $"{url.ToString().TrimEnd('/')} {app.Replace(" ", "%20%")} update {program.Replace(" ", "%20%")} update.udp")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // Output is read before WaitForExit, and is then shown as the failure message if the
            // exit code is not 0.
            var output = updater.StandardOutput.ReadToEnd() + updater.StandardError.ReadToEnd();
            updater.WaitForExit();

            Assert.True(updater.ExitCode == 0, output);
            Assert.Equal("new", File.ReadAllText(Path.Combine(app, "changed.txt")));
            Assert.Equal("added", File.ReadAllText(Path.Combine(app, "missing.dll")));
            Assert.Equal(untouched, File.GetLastWriteTime(Path.Combine(app, "same.txt")));
            // The program is started without waiting for it, so the marker is polled for up to 5 s
            // (50 × 100 ms).
            for (int i = 0; i < 50 && !File.Exists(Path.Combine(app, "started")); i++)
                Thread.Sleep(100);
            Assert.True(File.Exists(Path.Combine(app, "started")));
        }

        [Fact]
        public void UpdateCheckComparesVersionsPartByPart()
        {
            var served = Path.Combine(NewTempDir(), "served");
            // Parts (1,0,10) against (1,1,0): the second part 0 < 1 decides, so 1.0.10 is older
            // even though 10 > 0.
            Process.Start("python3", $"{RepoFile("stubs/update-server/update-server.py")} prepare {served} 1.0.10").WaitForExit();
            // The server runs on the port of the configured FtpUrl, so VersionManager's configured
            // address reaches it.
            _standIns.StartUpdateServer(served, new Uri(ConfigHelper.Instance.GetAppSetting("UpdaterConfiguration", "FtpUrl")).Port);
            var versionFile = Path.Combine(Path.GetDirectoryName(typeof(VersionManager).Assembly.Location), "version.v");
            File.WriteAllText(versionFile, "1.1.0");
            // The private static timer is given a timer whose callback does nothing, so Check runs
            // with the field set.
            typeof(VersionManager).GetField("timer", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new Timer(_ => { }));
            try
            {
                // 1.0.10 is older than 1.1.0: no update dialog, which would wait for an answer
                var check = Task.Run(() => typeof(VersionManager).GetMethod("Check", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { null }));
                // An offered update would open a dialog and block, so finishing within 20 s shows
                // that none was offered.
                Assert.True(check.Wait(20000));
            }
            finally
            {
                // Removes the version file so other tests do not see it.
                File.Delete(versionFile);
            }
        }

        [Fact]
        public void NameLeavingTheDestinationFolderIsRefused()
        {
            var root = NewTempDir();
            var url = ServeUpdate(root, ("inside.txt", "in"));
            // the list names a file one folder up from the destination
            var list = Path.Combine(root, "served", "update", "update.udp");
            // Adds an entry before the closing tag whose name climbs one folder above the
            // destination.
            File.WriteAllText(list, File.ReadAllText(list).Replace("</udp>", "  <file name=\"../outside\" type=\"txt\" checksum=\"x\" />\n</udp>"));
            // A matching file is served one level above the update folder, so a download that
            // followed the name would find it.
            File.WriteAllText(Path.Combine(root, "served", "outside.txt"), "out");
            var app = Directory.CreateDirectory(Path.Combine(root, "app")).FullName;

            using (var updater = new FileUpdater(new Uri(url, "update").ToString(), app, app, "update.udp"))
                updater.UpdateFiles();

            Assert.Equal("in", File.ReadAllText(Path.Combine(app, "inside.txt")));
            // Nothing may be written outside the destination folder.
            Assert.False(File.Exists(Path.Combine(root, "outside.txt")));
        }
    }
}
