/*
 * Answers what a client needs before signing: which formats a certificate's root allows, which
 * certificates in the user's store can sign, and which format and timestamp-client names exist.
 * Settings come from ConfigHelper and certificate lookups from CertificateHelper. Store scanning
 * narrows certificates first by issuer name, then by enhanced key usage policy and a usable
 * private key. It returns only each certificate's serial number and subject.
 */
using OnlineSignerLocal.Common;
using OnlineSignerLocal.Common.Enums;
using OnlineSignerLocal.Common.Helpers;
using OnlineSignerLocal.Core.Interfaces;
using OnlineSignerLocal.Model.DTOs;
using DorreTor.eDocLib;
using LogManager;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace OnlineSignerLocal.Core.Logics
{
    ///<inheritdoc cref="IManager"></inheritdoc>
    public class Manager : IManager
    {
        public List<string> GetSupportedFormats(string certSerial)
        {
            // The root's subject key identifier, lowercased, is the settings key for the format
            // list; when no root is found the result is an empty list.
            var rootCertSKI = CertificateHelper.Instance.GetRootSKI(certSerial)?.ToLower();
            if (rootCertSKI == null)
            {
                return new List<string>();
            }

            var supportedFormats = ConfigHelper.Instance
                                   .GetSplitedAppSetting(Constants.SectionNames.SupportedSignFormatsConfiguration, rootCertSKI);

            // Enum.Parse is called only as a check. A configured name that is not a SignFormats
            // member throws ArgumentException, so the method returns nothing.
            foreach (var item in supportedFormats)
            {
                Enum.Parse(typeof(SignFormats), item);
            }

            return supportedFormats == null ? new List<string>() : supportedFormats.ToList();
        }

        public List<CertificateDto> ReadCertificatesFromStore()
        {
            // The parameterless X509Store is the current user's personal (My) store.
            // OpenExistingOnly avoids creating it if it is missing.
            X509Store store = new X509Store();
            store.Open(OpenFlags.OpenExistingOnly);

            var clientSignPolicyOid = ConfigHelper.Instance.GetAppSetting(Constants.SectionNames.HostConfiguration, Constants.KeyNames.SignPolicyOid);

            var issuers = ConfigHelper.Instance.GetAppSetting(Constants.SectionNames.HostConfiguration, Constants.KeyNames.Issuers);

            // Names are split on commas without trimming, so spaces around a comma stay part of
            // the name being matched.
            var splittedIssuers = issuers.Split(',');

            LoggerFormat.StoreLogs("Get Certificates : From Issuer in config", LogLevel.DEBUG);
            X509Certificate2Collection colSignCertificates = new X509Certificate2Collection();
            // Each issuer's matches are added separately, so a certificate matching two issuers
            // appears twice in the list.
            // The signing policy is checked by IsSignCertificate below; Find(FindByApplicationPolicy)
            // is not used here because Mono's keeps only certificates without extensions.
            splittedIssuers.ForEach(item =>
            {
                // validOnly is false, so expired or untrusted certificates are kept at this step;
                // only the policy and private-key checks below filter them.
                colSignCertificates.AddRange(store.Certificates
               .Find(X509FindType.FindByIssuerName, item, false));

            });



            // The matches are already held in the collection, so the store can be closed before
            // they are checked.
            store.Close();

            var result = new List<CertificateDto>();

            if (colSignCertificates.Count > 0)
            {
                foreach (var sertif in colSignCertificates)
                {
                    // A failure on one certificate is logged and that certificate is skipped, so
                    // the rest are still listed.
                    try
                    {
                        if (IsSignCertificate(sertif, clientSignPolicyOid, splittedIssuers))
                        {
                            var hasUsablePrivateKey = SignatureHelper.HasUsablePrivateKey(sertif);

                            if (hasUsablePrivateKey)
                            {
                                result.Add(new Model.DTOs.CertificateDto
                                {
                                    SerialNumber = sertif.SerialNumber,
                                    Subject = sertif.Subject
                                });
                            }
                        }



                    }
                    catch (Exception ex)
                    {
                        LoggerFormat.StoreLogs(ex.ToString(), LogLevel.ERROR);

                        continue;
                    }

                }
            }
            return result;
        }

        public List<string> SignFormats()
        {
            // Names come ordered by their underlying enum values.
            return Enum.GetNames(typeof(SignFormats)).ToList();
        }

        public List<string> TsaClients()
        {
            return Enum.GetNames(typeof(TsaClients)).ToList();
        }

        #region privates
        /// <summary>
        /// True when the issuer contains one of the names and the extension with the configured OID
        /// lists clientSignPolicyOid among its usages. That extension is cast to
        /// X509EnhancedKeyUsageExtension, so a configured OID naming another extension type throws
        /// InvalidCastException, which the caller logs. The setting is read again for each
        /// extension.
        /// </summary>
        private bool IsSignCertificate(X509Certificate2 x509Certificate2, string clientSignPolicyOid, params string[] issuers)
        {
            var result = false;
            if (issuers.Any(item => x509Certificate2.Issuer.Contains(item)))
            {
                x509Certificate2.Extensions.ForEach<X509Extension>(extension =>
                {
                    if (extension.Oid.Value == ConfigHelper.Instance
                        .GetAppSetting(Constants.SectionNames.HostConfiguration, Constants.KeyNames.ExtensionOid))
                    {
                        ((X509EnhancedKeyUsageExtension)extension).EnhancedKeyUsages.ForEach<System.Security.Cryptography.Oid>(usages =>
                        {
                            if (usages.Value == clientSignPolicyOid)
                                result = true;
                        });
                    }
                });

            }

            return result;
        }
        #endregion
    }
}
