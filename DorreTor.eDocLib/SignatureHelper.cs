using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace DorreTor.eDocLib
{
    /// <summary>
    /// Certificate checks made before a certificate is offered for signing.
    /// </summary>
    public static class SignatureHelper
    {
        /// <summary>
        /// True when the certificate has an RSA private key that can be opened for signing; a
        /// key that cannot be reached counts as unusable rather than throwing.
        /// </summary>
        public static bool HasUsablePrivateKey(X509Certificate2 certificate)
        {
            if (certificate == null || !certificate.HasPrivateKey)
                return false;
            try
            {
                var key = certificate.GetRSAPrivateKey();
                return key != null && !(key is RSACryptoServiceProvider csp && csp.PublicOnly);
            }
            catch (CryptographicException)
            {
                return false;
            }
        }
    }
}
