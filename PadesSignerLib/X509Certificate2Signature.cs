using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PadesSignerLib
{
    /// <summary>
    /// Signs with the private key of a certificate from the current user's store (the smart card):
    /// an RSA PKCS#1 v1.5 signature over the message with the given hash ("SHA-256", "SHA-1").
    /// </summary>
    public class X509Certificate2Signature : ISigner
    {
        private readonly HashAlgorithmName hashAlgorithm;

        public X509Certificate2Signature(X509Certificate2 cert, string hashAlgorithm)
        {
            this.SignerCert = cert;
            this.hashAlgorithm = new HashAlgorithmName(hashAlgorithm.Replace("-", "").ToUpperInvariant());
        }

        public X509Certificate2 SignerCert { get; }

        public byte[] Sign(byte[] message)
        {
            return SignerCert.GetRSAPrivateKey().SignData(message, hashAlgorithm, RSASignaturePadding.Pkcs1);
        }
    }
}
