/*
 * Keeps AppManager's register store in step with this application's configuration, writing a key
 * only when its stored value differs.
 */
using AppManager;
using LogManager;
using OnlineSignerLocal.Common.Helpers;
using System.IO;
using System.Reflection;

namespace OnlineSignerLocal.Host.Helpers
{
    public class RegisterManager
    {
        /// <summary>
        /// Returns true only when a write happened, which NetAclManager uses to act on a change; an
        /// equal value is left as it is.
        /// </summary>
        public static bool Set(string key, string value)
        {
            if (AppManager.RegisterDb.GetValue(key) != value)
            {
                RegisterDb.SetKey(key, value);
                return true;
            }
            return false;
        }
        public static void SetAll()
        {
            Set("AppId", ConfigHelper.Instance.GetAppSetting("HostConfiguration", "AppId"));
            Set("LicenseKey", ConfigHelper.Instance.GetAppSetting("HostConfiguration", "LicenseKey"));
            Set("AppDirectory", System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location));
            Set("AppCurrentVersion ", VersionManager.GetFullVersion());
            LoggerFormat.StoreLogs($"All Registers Synced ", LogLevel.INFO);
        }
    }
}
