/*
 * Reads the entries of the CertificatesConfiguration section, builds a Certbase from each entry's
 * split value, registers all of them with AppManager's CertManager, then runs its check and logs
 * the result.
 */
using AppManager;
using OnlineSignerLocal.Common.Helpers;
using System;
using System.Collections.Generic;
using LogManager;

namespace OnlineSignerLocal.Host.Helpers
{
    public class CertificateManager
    {
        public static void Install()
        {
            LoggerFormat.StoreLogs("** Certificate Checker  **", LogLevel.INFO);
            string[] certbases = ConfigHelper.Instance.GetAllKeysAppSetting("CertificatesConfiguration");
            Dictionary<string, Certbase> bases = new Dictionary<string, Certbase>();

            foreach (string certb in certbases)
            {
                string[] base_row = ConfigHelper.Instance.GetSplitedAppSetting("CertificatesConfiguration", certb);
                // Each entry must split into at least four fields and any extra fields are
                // ignored; one short entry throws before anything is registered.
                if (base_row.Length < 4)
                {
                    throw new Exception("Certificate config is changed.");
                }
                bases.Add(certb, new Certbase(base_row[0], base_row[1], base_row[2], base_row[3]));
            }
            AppManager.CertManager.AddCertBases(bases);
            var result = AppManager.CertManager.CheckCertificateBases();
            LoggerFormat.StoreLogs($" Certificate Checker Result = {result}", LogLevel.INFO);
        }
    }
}
