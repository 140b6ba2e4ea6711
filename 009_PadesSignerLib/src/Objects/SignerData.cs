using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Cms;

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
    }
}
