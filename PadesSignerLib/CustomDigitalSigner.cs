/*
 * Wraps an ISigner and a time-stamp client around an internal DigitalSigner. Sign pushes the
 * current TsaClient, Cades, AddCaCertificate and Detached values into it. It then hands over the
 * data with a callback that returns whatever SignatureCreater.Sign produces for the bytes it is
 * given. The resulting CMS bytes are parsed into a SignedDocument.
 */
using iTextSharp.text.pdf;
using Org.BouncyCastle.Security;
using PadesSignerLib.Internal;

namespace PadesSignerLib
{
    public class CustomDigitalSigner
    {
        public ITsaClient TsaClient { get; set; }
        public bool Multisignature { get; set; }
        public bool Detached { get; set; }
        public bool Cades { get; set; }
        public bool AddCaCertificate { get; set; }
        /// <summary>
        /// The TsaClient value and the other settings are copied into this object at each Sign.
        /// </summary>
        private DigitalSigner digitalSigner = new DigitalSigner();

        public CustomDigitalSigner(ISigner signer, ITsaClient tsa)
        {
            this.SignatureCreater = signer;
            this.TsaClient = tsa;
            digitalSigner.TsaClient = this.TsaClient;
        }



        public CustomDigitalSigner(ISigner signer)
        {
            this.SignatureCreater = signer;
            this.TsaClient = null;
            digitalSigner.TsaClient = this.TsaClient;
        }

        public ISigner SignatureCreater { get; set; }

        /// <summary>
        /// The certificate argument is ignored, so the callback result depends only on the bytes
        /// DigitalSigner passes in and on SignatureCreater.
        /// </summary>
        private byte[] SignByMsCertificate(byte[] data, CertificateInfo certinf)
        {
            return SignatureCreater.Sign(data);
        }

        internal SignedDocument Sign(byte[] data, CertificateInfo cert)
        {
            digitalSigner.TsaClient = TsaClient;
            digitalSigner.Cades = Cades;
            digitalSigner.AddCaCertificate = AddCaCertificate;
            digitalSigner.Detached = Detached;
            return SignedDocument.FromByteArray(digitalSigner.Sign(data, cert, SignByMsCertificate, false));
        }
    }
}
