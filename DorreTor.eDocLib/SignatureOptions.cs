using System.Security.Cryptography.X509Certificates;

namespace DorreTor.eDocLib
{
    /// <summary>
    /// XAdES level of a new signature: BES is the signature alone, BEST adds a signature
    /// time-stamp from a time-stamp server.
    /// </summary>
    public enum SignatureLevel
    {
        BES,
        BEST
    }

    /// <summary>
    /// What a new signature is made with. The signing certificate needs a usable private key; the
    /// TSA certificate is presented to the time-stamp server as client certificate (BEST only).
    /// </summary>
    public class SignatureOptions
    {
        public X509Certificate2 SigningCertificate { get; set; }
        public X509Certificate2 TsaCertificate { get; set; }
        public SignatureLevel Level { get; set; }
    }
}
