/*
 * Records each configured certificate base in a static dictionary and installs its certificate
 * file into the named store when no certificate with the same thumbprint is present.
 * CheckCertificateBases later re-checks every recorded base; both methods reload the file from the
 * program folder and open the store once per base.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using LogManager;

namespace AppManager
{
    /// <summary>
    /// Keeps the configured certificate bases installed in their stores.
    /// </summary>
    public static class CertManager
    {
        /// <summary>
        /// Keyed by configuration key; adding the same key again replaces the entry, so checks use
        /// the latest base.
        /// </summary>
        private static readonly Dictionary<string, Certbase> _bases = new Dictionary<string, Certbase>();

        /// <summary>
        /// Installs each base whose certificate is not in its store yet.
        /// </summary>
        public static void AddCertBases(Dictionary<string, Certbase> bases)
        {
            foreach (var item in bases)
            {
                // Recorded before the store is opened, so a base whose install throws is still
                // checked later.
                _bases[item.Key] = item.Value;
                using (var store = Open(item.Value, OpenFlags.ReadWrite))
                {
                    var certificate = Load(item.Value);
                    // With validOnly false, an expired or untrusted copy already in the store
                    // counts as installed.
                    if (store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false).Count == 0)
                    {
                        store.Add(certificate);
                        LoggerFormat.StoreLogs($"Certificate base {item.Key} ({item.Value.Name}) installed", LogLevel.INFO);
                    }
                }
            }
        }

        /// <summary>
        /// True when every added base is in its store.
        /// </summary>
        public static bool CheckCertificateBases() => _bases.Values.All(certbase =>
        {
            // With no bases added, All returns true.
            using (var store = Open(certbase, OpenFlags.ReadOnly))
                return store.Certificates.Find(X509FindType.FindByThumbprint, Load(certbase).Thumbprint, false).Count > 0;
        });

        private static X509Certificate2 Load(Certbase certbase) =>
            new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, certbase.FilePath));

        private static X509Store Open(Certbase certbase, OpenFlags flags)
        {
            // Names are parsed case-sensitively, e.g. "Root" and "LocalMachine"; an unknown name
            // throws ArgumentException.
            var store = new X509Store((StoreName)Enum.Parse(typeof(StoreName), certbase.StoreName),
                (StoreLocation)Enum.Parse(typeof(StoreLocation), certbase.StoreLocation));
            store.Open(flags);
            return store;
        }
    }
}
