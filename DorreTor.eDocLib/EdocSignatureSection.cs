using System;
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace DorreTor.eDocLib
{
    /// <summary>
    /// One XAdES signature of a container, as stored in its signature part.
    /// </summary>
    public class EdocSignatureSection
    {
        internal EdocSignatureSection(byte[] bytes)
        {
            Bytes = bytes;
            Xml = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            using (var stream = new System.IO.MemoryStream(bytes))
            {
                Xml.Load(stream);
            }
            var ns = XadesSignature.Namespaces(Xml);
            Id = Xml.DocumentElement.GetAttribute("Id");
            var certificate = Xml.SelectSingleNode("/ds:Signature/ds:KeyInfo/ds:X509Data/ds:X509Certificate", ns);
            if (certificate != null)
                SigningCertificate = new X509Certificate2(Convert.FromBase64String(certificate.InnerText));
            var signingTime = Xml.SelectSingleNode("//xades:SignedSignatureProperties/xades:SigningTime", ns);
            if (DateTime.TryParse(signingTime?.InnerText, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var time))
                SigningTime = time;
        }

        /// <summary>
        /// The signature's Id attribute, e.g. "S1".
        /// </summary>
        public string Id { get; }

        /// <summary>
        /// The certificate in the signature's KeyInfo, null when it has none.
        /// </summary>
        public X509Certificate2 SigningCertificate { get; }

        /// <summary>
        /// The signed SigningTime property (UTC), null when it has none that can be read.
        /// </summary>
        public DateTime? SigningTime { get; }

        /// <summary>
        /// The signature part's bytes, written back unchanged.
        /// </summary>
        internal byte[] Bytes { get; }

        internal XmlDocument Xml { get; }
    }
}
