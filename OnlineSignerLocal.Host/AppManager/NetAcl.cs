using System.Diagnostics;
using LogManager;

namespace AppManager
{
    /// <summary>
    /// Reserves the host's URL for the current user (netsh http add urlacl), so that it can listen
    /// without administrator rights.
    /// </summary>
    public static class NetAcl
    {
        public static void AddAddress(string address, string port)
        {
            var url = address.Replace("localhost", "+") + ":" + port + "/";
            var startInfo = new ProcessStartInfo("netsh", $"http add urlacl url={url} user=Everyone")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            };
            using (var process = Process.Start(startInfo))
            {
                var output = process.StandardOutput.ReadToEnd().Trim();
                process.WaitForExit();
                LoggerFormat.StoreLogs($"netsh urlacl {url}: {output}", process.ExitCode == 0 ? LogLevel.INFO : LogLevel.WARRNING);
            }
        }
    }
}
