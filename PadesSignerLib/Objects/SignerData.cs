using System;
using System.Linq;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;

namespace PadesSignerLib.Objects
{
    /// <summary>
    /// One signer of a CMS SignedData.
    /// </summary>
    public class SignerData
    {
        private readonly SignerInformation signer;

        public SignerData(SignerInformation signer, CmsSignedData signedData)
        {
            this.signer = signer;
        }

        /// <summary>
        /// A CAdES signer carries the ESS signing-certificate attribute (v1 or v2) among its signed
        /// attributes.
        /// </summary>
        public bool IsCades
        {
            get
            {
                return signer.SignedAttributes != null
                    && (signer.SignedAttributes[PkcsObjectIdentifiers.IdAASigningCertificate] != null
                        || signer.SignedAttributes[PkcsObjectIdentifiers.IdAASigningCertificateV2] != null);
            }
        }

        /// <summary>
        /// Whether the signer carries a signature time-stamp token among its unsigned attributes.
        /// </summary>
        public bool HasTimeStamp
        {
            get { return signer.UnsignedAttributes?[PkcsObjectIdentifiers.IdAASignatureTimeStampToken] != null; }
        }

        /// <summary>
        /// The time-stamp token is valid: its imprint is the hash of this signer's signature value
        /// and its signature verifies with the TSA certificate it carries.
        /// </summary>
        public bool VerifyTimeStamp()
        {
            try
            {
                var attribute = signer.UnsignedAttributes[PkcsObjectIdentifiers.IdAASignatureTimeStampToken];
                var token = new TimeStampToken(new CmsSignedData(attribute.AttrValues[0].GetEncoded()));
                var imprint = DigestUtilities.CalculateDigest(token.TimeStampInfo.MessageImprintAlgOid, signer.GetSignature());
                X509Certificate tsaCertificate = token.GetCertificates().EnumerateMatches(token.SignerID).FirstOrDefault();
                if (tsaCertificate == null || !imprint.SequenceEqual(token.TimeStampInfo.GetMessageImprintDigest()))
                    return false;
                token.Validate(tsaCertificate);
                return true;
            }
            catch (Exception ex) when (ex is TspException || ex is CmsException || ex is ArgumentException || ex is SecurityUtilityException)
            {
                return false;
            }
        }
    }
}
