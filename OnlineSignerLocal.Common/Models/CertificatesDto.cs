/*
 * Pairs the certificate found by serial with its same-subject partner from CertificateHelper.
 */
using System.Security.Cryptography.X509Certificates;

namespace OnlineSignerLocal.Common.Models
{
    public class CertificatesDto
    {
        public X509Certificate2 SignCertificateFromStore { get; set; }

        public X509Certificate2 AuthCertificateFromStore { get; set; }
    }
}
