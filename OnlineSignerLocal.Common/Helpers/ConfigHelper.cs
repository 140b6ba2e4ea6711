/*
 * Reads values from configuration sections exposed as name/value collections, through one lazily
 * created shared instance. Each call fetches the section from ConfigurationManager again and casts
 * it to NameValueCollection, and any exception is passed on to the caller.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;

namespace OnlineSignerLocal.Common.Helpers
{
    public interface IConfigHelper
    {
        string GetAppSetting(string section, string key);
        string[] GetSplitedAppSetting(string section, string key);
        string[] GetAllKeysAppSetting(string section);
    }

    public class ConfigHelper : IConfigHelper
    {
        private static readonly object _lockObject = new object();

        private static ConfigHelper _instance;

        private ConfigHelper() {}

        public static ConfigHelper Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lockObject)
                    {
                        return _instance ?? (_instance = new ConfigHelper());
                    }
                }
                return _instance;
            }
        }

        public string GetAppSetting(string section, string key)
        {
            try
            {
                // Get returns null for a missing key; for a missing section GetSection returns
                // null, so the Get call throws.
                return ((NameValueCollection)ConfigurationManager.GetSection(section)).Get(key);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public string[] GetSplitedAppSetting(string section, string key)
        {
            try
            {
                // Splits on the two-character separator "||" and keeps empty entries, e.g.
                // "a||b||" gives "a", "b" and ""; a missing key throws because the value is null.
                return GetAppSetting(section, key).Split(new[] { "||" }, StringSplitOptions.None);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public string[] GetAllKeysAppSetting(string section)
        {
            try
            {
                return ((NameValueCollection)ConfigurationManager.GetSection(section)).AllKeys;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
