/*
 * Pairs a signing certificate with an operation that signs byte arrays.
 */
using System.Security.Cryptography.X509Certificates;

namespace PadesSignerLib
{
    public interface ISigner
    {
        X509Certificate2 SignerCert { get; }
        byte[] Sign(byte[] message);
    }
}
