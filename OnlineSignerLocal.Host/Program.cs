/*
 * Entry point of the desktop host. It exits when another copy of the executable is running;
 * otherwise it sets the version, checks certificates, syncs registers, adds the URL to the ACL,
 * starts the Web API and begins update polling, then shows the main form.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using log4net;
using OnlineSignerLocal.Host.Helpers;
using OnlineSignerLocal.Common.Helpers;
using LogManager;


namespace OnlineSignerLocal.Host
{
    internal class Program
    {
        private static readonly ILog Logger = log4net.LogManager.GetLogger(typeof(Program));
        private static string url;
        private static string port;
        private static readonly string appId = ConfigHelper.Instance.GetAppSetting("HostConfiguration", "AppId");
        private static TextBox txtLog;

        [STAThread]
        private static void Main()
        {
            try
            {
                LogManager.LoggerFormat.SetLogger(Logger);
                var processNumber = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location)).Count();
                // The count includes this process, so a value above one means another instance is
                // already running; processes are matched by executable name.
                if (processNumber > 1)
                {
                    Environment.Exit(0);
                }
                VersionManager.SetVersion();
                CertificateManager.Install();
                RegisterManager.SetAll();
                url = ConfigHelper.Instance.GetAppSetting("HostConfiguration", "Url");
                port = ConfigHelper.Instance.GetAppSetting("HostConfiguration", "Port");
                NetAclManager.Add(url, port);
                HostStartup.StartHosting(url, port);
                VersionManager.Check();
            }
            catch (Exception ex)
            {
                LogManager.LoggerFormat.StoreLogs(ex.ToString(), LogLevel.ERROR);
                MessageBox.Show($"Xəta baş verdi. - {ex}", "Critical Error", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
            }
            finally
            {
                // The form is shown even after a startup error, so the window and its log stay
                // open while the API may not be listening.
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                OnlineSignerForm form = new OnlineSignerForm();
                LogManager.LoggerFormat.SetLogTextBox(form.txtLog);
                Application.Run(form);
            }
        }
    }
}
