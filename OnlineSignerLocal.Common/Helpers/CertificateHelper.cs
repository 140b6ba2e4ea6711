/*
 * Looks up certificates in the default X509 store by serial number.
 * ReadCertificatesBySignCertificate finds one certificate and then a second with the same subject:
 * it tries the serials one below and one above in the trailing 12-hex-digit counter, then falls
 * back to a subject-name search. It returns both certificates in a CertificatesDto, or null.
 * GetRootSKI builds a certificate's chain and reads the subject key identifier of its top element,
 * taking the extension OID from configuration through ConfigHelper. Both are reached through one
 * lazily created shared instance.
 */
using OnlineSignerLocal.Common.Models;
using System;
using System.Security.Cryptography.X509Certificates;

namespace OnlineSignerLocal.Common.Helpers
{
    public interface ICertificateHelper
    {
        CertificatesDto ReadCertificatesBySignCertificate(string signCertificateSerialNumber);
    }

    public class CertificateHelper : ICertificateHelper
    {
        private static readonly object _lockObject = new object();

        private static CertificateHelper _instance;

        private CertificateHelper() { }

        /// <summary>
        /// The unlocked null test skips locking once the instance exists, and the ?? inside the
        /// lock makes concurrent first callers share one object.
        /// </summary>
        public static CertificateHelper Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lockObject)
                    {
                        return _instance ?? (_instance = new CertificateHelper());
                    }
                }
                return _instance;
            }
        }
        public string GetRootSKI(string serialNumber)
        {
            // The parameterless constructor targets the current user's personal store, and
            // OpenExistingOnly keeps Open from creating it.
            var store = new X509Store();
            store.Open(OpenFlags.OpenExistingOnly);
            var found = store.Certificates.Find(X509FindType.FindBySerialNumber, serialNumber, false);
            store.Close();

            X509Certificate2 certificate;
            // Zero or several matches give null, so the serial must identify exactly one
            // certificate.
            if (found.Count == 1)
            {
                certificate = found[0];
            }
            else
            {
                return null;
            }
            var chain = new X509Chain();
            // With revocation unchecked and an unknown authority allowed, Build can succeed for a
            // chain whose root is not trusted; a failed build still gives null.
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
            
            if (chain.Build(certificate))
            {

                // The last chain element is the top of the built chain.
                var rootCertificate = chain.ChainElements[chain.ChainElements.Count - 1].Certificate;

                var enumerator = rootCertificate.Extensions.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    var extension = enumerator.Current;
                    // The configured OID is read again for each extension, and only the first
                    // matching extension is used; its SubjectKeyIdentifier is a hex string, and a
                    // root without it yields null.
                    if (extension.Oid.Value == ConfigHelper.Instance.GetAppSetting("HostConfiguration", "SKIDOid"))
                    {
                        var subjectKeyIdentifierExtension = (X509SubjectKeyIdentifierExtension)extension;
                        return subjectKeyIdentifierExtension.SubjectKeyIdentifier;
                    }
                }
                return null;
            }
            return null;
        }
        public CertificatesDto ReadCertificatesBySignCertificate(string signCertificateSerialNumber)
        {
            var store = new X509Store();
            store.Open(OpenFlags.OpenExistingOnly);
            var result = new CertificatesDto();
            var found = store.Certificates.Find(X509FindType.FindBySerialNumber, signCertificateSerialNumber, false);
            // Exactly one match is required; otherwise the store is closed and null returned.
            if (found.Count == 1)
                result.SignCertificateFromStore = found[0];
            else
            {
                store.Close();
                return null;
            }

            // All three candidate lookups run before the store is closed, so they see the same
            // open store.
            GetSignCertificateSerialNumberBySignCert(result.SignCertificateFromStore, out string serialNumberBefore, out string serialNumberAfter);
            var foundBefore = store.Certificates.Find(X509FindType.FindBySerialNumber, serialNumberBefore, false);
            var foundAfter = store.Certificates.Find(X509FindType.FindBySerialNumber, serialNumberAfter, false);
            var foundBySubject = store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, result.SignCertificateFromStore.SubjectName.Name, false);
            store.Close();

            // A neighbour must also have the same Subject string; for a sign serial ending in 0A,
            // the serial ending in 09 is tried first, then the one ending in 0B.
            if (foundBefore.Count == 1 && foundBefore[0].Subject == result.SignCertificateFromStore.Subject)
            {
                result.AuthCertificateFromStore = foundBefore[0];
                return result;
            }
            else if (foundAfter.Count == 1 && foundAfter[0].Subject == result.SignCertificateFromStore.Subject)
            {
                result.AuthCertificateFromStore = foundAfter[0];
                return result;
            }
            else if (foundBySubject.Count == 2)
            {
                // With exactly two certificates under the same distinguished name, the one whose
                // serial differs from the sign certificate is taken; one, or three or more, gives
                // null.
                result.AuthCertificateFromStore = foundBySubject[0].SerialNumber == result.SignCertificateFromStore.SerialNumber ? foundBySubject[1] : foundBySubject[0];
                return result;
            }
            else
                return null;
        }
        /// <summary>
        /// Keeps characters 0-15 and treats characters 16-27 as a hex counter, stepping it by one.
        /// For example counter "00000000000A" gives before "000000000009" and after "00000000000B",
        /// each appended to the 16-character prefix. Serials shorter than 28 characters throw.
        /// </summary>
        private static void GetSignCertificateSerialNumberBySignCert(X509Certificate2 signCertificate,
            out string serialNumberBefore, out string serialNumberAfter)
        {
            var firstPart = signCertificate.SerialNumber.Substring(0, 16);
            var secondPart = Convert.ToInt64(signCertificate.SerialNumber.Substring(16, 12), 16);

            var second_part_after = (secondPart + 1).ToString("X12");
            var second_part_before = (secondPart - 1).ToString("X");

            // Left-pads the 'before' value to 12 digits, as 'after' is formatted above.
            while (12 - second_part_before.Length > 0)
            {
                second_part_before = "0" + second_part_before;
            }

            serialNumberAfter = firstPart + second_part_after;
            serialNumberBefore = firstPart + second_part_before;
        }
    }
}
