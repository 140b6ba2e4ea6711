/*
 * Keeps one process-wide choice between SHA-1 and SHA-256 and maps it to XML signature URLs, ASN.1
 * object identifiers and a hash implementation. The choice sits in a static field, so every caller
 * shares it. DetermineAlgorithmType sets it from a certificate's signature algorithm name, and the
 * properties, Execute and GetHashAlgorithm then read it. Call DetermineAlgorithmType or set
 * Algorithm first, otherwise SHA-1 is used.
 */
using LogManager;
using DorreTor.UtilAsn1Codec;
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace AlgorithmManagerLayer
{
    public enum AlgorithmType
    {
        SHA1 = 1,
        SHA256,
    }

    public static class AlgorithmManager
    {
        public const string SHA1Url = "http://www.w3.org/2000/09/xmldsig#sha1";
        public const string SHA256Url = "http://www.w3.org/2001/04/xmlenc#sha256";
        public const string RsaSHA256Url = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
        public static ObjectId SHA1 = ObjectId.Sha1;
        public static ObjectId SHA256 = ObjectId.Sha256;
        public static ObjectId RsaSHA1 = ObjectId.RsaWithSha1;
        public static ObjectId RsaSHA256 = ObjectId.RsaWithSha256;
        static AlgorithmType _algorithm;
        public static AlgorithmType Algorithm
        {
            // The field starts at 0, which matches no member, so reading before any assignment
            // yields SHA1, as does explicitly setting 0.
            get => _algorithm == 0 ? AlgorithmType.SHA1 : _algorithm;
            set => _algorithm = value;
        }

        public static string RequiredAlgorithm => IsSHA256 ? SHA256Url : SHA1Url;
        /// <summary>
        /// Under SHA1 this returns the plain SHA1 identifier, not RsaSHA1.
        /// </summary>
        public static ObjectId RequiredAlgorithmObjectId => IsSHA256 ? RsaSHA256 : SHA1;
        public static ObjectId NewGeneratedRequiredAlgorithmObjectId => IsSHA256 ? new ObjectId("2.16.840.1.101.3.4.2.1") : new ObjectId("1.3.14.3.2.26");
        public static bool IsSHA256 => Algorithm == AlgorithmType.SHA256;
        public static void DetermineAlgorithmType(X509Certificate2 signatureCertificate)
        {
            var algorithmType = signatureCertificate.SignatureAlgorithm.FriendlyName;
            LoggerFormat.StoreLogs($"signatureCertificate.SignatureAlgorithm.FriendlyName: {algorithmType}", LogLevel.INFO);

            // The match is a case-sensitive substring test, so "sha256RSA" selects SHA256. A name
            // containing neither leaves the previous choice unchanged.
            if (algorithmType.Contains("sha256"))
                Algorithm = AlgorithmType.SHA256;
            else if (algorithmType.Contains("sha1"))
                Algorithm = AlgorithmType.SHA1;
        }
        public static void Execute(Action<string> actionSHA1, Action<string> actionSHA256)
        {
            // Only one callback runs, receiving the URL that matches the choice. A value cast
            // outside the two members runs neither.
            switch (Algorithm)
            {
                case AlgorithmType.SHA1:
                    actionSHA1(SHA1Url);
                    break;
                case AlgorithmType.SHA256:
                    actionSHA256(SHA256Url);
                    break;
                default:
                    break;
            }
        }

        public static HashAlgorithm GetHashAlgorithm()
        {
            // Each call creates a new instance, which the caller owns and should dispose.
            switch (Algorithm)
            {
                case AlgorithmType.SHA1:
                    return new SHA1Managed();
                case AlgorithmType.SHA256:
                    return new SHA256Managed();
                default:
                    // Reached only when Algorithm holds a value outside the two members.
                    throw new Exception("Required Algorithm not found");
            }
        }
    }
}
