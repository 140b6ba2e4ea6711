/*
 * Holds a parsed CMS SignedData together with its DER encoding and answers questions about it: its
 * signers, embedded certificates, encapsulated content and whether that content is detached. The
 * factory methods accept DER, PEM or Base64, and they keep both the BouncyCastle object and the
 * re-encoded bytes. IsDetached and PlainText parse those bytes again, while the signer and
 * certificate members use the object. The Verify overloads check each signer against the
 * certificate found in the CMS by issuer and serial number; which overload applies depends on
 * whether the content is encapsulated.
 */
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Utilities.Encoders;

using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Utilities;

using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Cms;

using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

using System;
using System.Security.Cryptography;
using System.Collections.Generic;
using PadesSignerLib.Objects;
using System.Collections;
using System.IO;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.X509.Store;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;
using System.Text;


namespace PadesSignerLib
{
    public class SignedDocument
    {
        /// <summary>
        /// The DER encoding from FromCMS; ToByteArray returns this array itself.
        /// </summary>
        private byte[] signedDocument;
        private CmsSignedData signedData;

        public static SignedDocument FromByteArray(byte[] cms)
        {
            try
            {
                //is der?
                if (cms[0] != 0x30)
                {//is PEM
                    // A first byte other than 0x30, the DER SEQUENCE tag, is treated as text: PEM
                    // armour is tried first, and if reading it fails the bytes are decoded as bare
                    // Base64.
                    try
                    {
                        PemReader pr = new PemReader(new StringReader(Encoding.UTF8.GetString(cms, 0, cms.Length)));
                        cms = pr.ReadPemObject().Content;
                        pr.Reader.Close();
                    }
                    catch (Exception)
                    {
                        cms = Base64.Decode(cms);
                    }
                }

                return SignedDocument.FromCMS(new CmsSignedData(cms));
            }
            catch (Exception)
            {
                // Every failure, including an empty array whose cms[0] throws, is rethrown as a
                // plain Exception "invalid CMS" without the original as inner exception.
                throw new Exception("invalid CMS");
            }
        }

        public static SignedDocument FromInputStream(System.IO.Stream ins)
        {
            try
            {
                // Only DER is accepted here; there is no PEM or Base64 fallback, unlike
                // FromByteArray.
                return SignedDocument.FromCMS(new CmsSignedData(ins));
            }
            catch (Exception)
            {
                throw new Exception("invalid CMS");
            }
        }

        private static SignedDocument FromCMS(CmsSignedData sigData)
        {
            SignedDocument sigDoc = new SignedDocument();
            sigDoc.signedData = sigData;
            // The object is re-encoded, so signedDocument is DER even when the input was PEM or
            // Base64.
            sigDoc.signedDocument = sigData.GetEncoded();
            return sigDoc;
        }

        public int SignersCount
        {
            get
            {
                return this.signedData.GetSignerInfos().Count;
            }
        }

        public List<SignerData> Signers
        {
            get
            {
                // Each call builds a new list of new SignerData objects; GetSigner rebuilds the
                // whole list for one index, and an out-of-range index throws.
                List<SignerData> signers = new List<SignerData>();
                foreach (SignerInformation signer in this.signedData.GetSignerInfos().GetSigners())
                {
                    signers.Add(new SignerData(signer, this.signedData));
                }
                return signers;
            }
        }

        public SignerData GetSigner(int index)
        {
            return this.Signers[index];
        }

        public bool IsCades
        {
            get
            {
                // Reflects only the first signer; a CMS with no signers throws here.
                return this.Signers[0].IsCades;
            }
        }

        public List<System.Security.Cryptography.X509Certificates.X509Certificate> Certificates
        {
            get
            {
                List<System.Security.Cryptography.X509Certificates.X509Certificate> xcerts = new List<System.Security.Cryptography.X509Certificates.X509Certificate>();
                // An empty selector matches every certificate, so all embedded certificates are
                // returned, converted to .NET objects through their DER bytes.
                X509CertStoreSelector certSelector = new X509CertStoreSelector();
                IStore<X509Certificate> certStore = this.signedData.GetCertificates();
                IEnumerable<X509Certificate> cs = certStore.EnumerateMatches(certSelector);
                foreach (X509Certificate c in cs)
                {
                    xcerts.Add(new System.Security.Cryptography.X509Certificates.X509Certificate(c.GetEncoded()));
                }
                return xcerts;
            }
        }

        /// <summary>
        /// Works from the stored DER bytes rather than signedData, parsing the ContentInfo again on
        /// every call.
        /// </summary>
        public byte[] PlainText
        {
            get
            {
                // se detached ritorna null
                if (this.IsDetached)
                    return null;

                // prendo il content
                ContentInfo ci = ContentInfo.GetInstance(Asn1Object.FromByteArray(this.signedDocument));
                // prendo l'oggetto SignedData
                SignedData sd = SignedData.GetInstance(ci.Content);
                // prendo l'oggetto EncapsulatedContentInfo
                byte[] buffer = sd.EncapContentInfo.Content.ToAsn1Object().GetEncoded();

                // The encapsulated content is the OCTET STRING holding the signed bytes; its
                // explicit tag was already taken off when the CMS was parsed.
                Asn1Object content = Asn1Object.FromByteArray(buffer);
                Asn1OctetString octs = Asn1OctetString.GetInstance(content);

                return octs.GetOctets();
            }
        }

        public bool IsDetached
        {
            get
            {
                // Parses signedDocument on every call; the CMS is detached when the encapsulated
                // content is absent.
                ContentInfo ci = ContentInfo.GetInstance(Asn1Object.FromByteArray(this.signedDocument));
                // prendo l'oggetto SignedData
                SignedData sd = SignedData.GetInstance(ci.Content);
                // prendo l'oggetto EncapsulatedContentInfo
                return (sd.EncapContentInfo.Content == null);
            }
        }

        public byte[] ToByteArray()
        {
            return this.signedDocument;
        }

        /// <summary>
        /// The result is true only if there is a signer and every signer verifies against its own
        /// embedded certificate. Trust in that certificate is not checked here.
        /// </summary>
        public bool Verify()
        {
            // Only for encapsulated content: a detached CMS throws ERROR_DETACHED_SIGNATURE
            // (0x68), and Verify(byte[]) must be used instead.
            if (this.IsDetached)
                throw new DigitalSignatureException(DigitalSignatureException.ERROR_DETACHED_SIGNATURE);
            // recupero la lista dei firmatari
            SignerInformationStore signers = this.signedData.GetSignerInfos();
            // recupero la lista dei certificati
            IStore<X509Certificate> certs = this.signedData.GetCertificates();
            // prendo i singoli firmatari
            ICollection<SignerInformation> c = signers.GetSigners();
            // A CMS without signer infos carries no signature, so it does not verify.
            bool toReturn = c.Count > 0;
            foreach (SignerInformation signer in c)
            {
                // prendo il certificato
                X509Certificate cert = GetCertificate(signer, certs);
                // A null certificate from GetCertificate is passed on too, and any exception that
                // signer.Verify raises counts as failure.
                try
                {
                    bool res = signer.Verify(cert);
                    toReturn = toReturn && res;
                }
                catch (Exception ex)
                {
                    // Only the stack trace goes to the console; the exception message is dropped.
                    Console.WriteLine(ex.StackTrace);
                    toReturn = false;
                }
            }
            return toReturn;
        }

        /// <summary>
        /// The index is the position in the signer collection's order; an index outside 0 to Count
        /// - 1 throws from the array, outside the try.
        /// </summary>
        public bool Verify(int index)
        {
            if (this.IsDetached)
                throw new DigitalSignatureException(DigitalSignatureException.ERROR_DETACHED_SIGNATURE);

            SignerInformationStore signers = this.signedData.GetSignerInfos();
            // recupero la lista dei certificati
            IStore<X509Certificate> certs = this.signedData.GetCertificates();
            SignerInformation[] sigs = new SignerInformation[signers.Count];
            signers.GetSigners().CopyTo(sigs, 0);
            SignerInformation signer = sigs[index];
            bool toReturn;
            // prendo il certificato
            X509Certificate cert = GetCertificate(signer, certs);

            try
            {
                toReturn = signer.Verify(cert);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.StackTrace);
                toReturn = false;
            }
            return toReturn;
        }

        public bool Verify(byte[] signedContent)
        {
            if (!this.IsDetached)
                throw new DigitalSignatureException(DigitalSignatureException.ERROR_NODETACHED_SIGNATURE);

            // Rebuilds the CMS with the caller's content attached; for a PDF signature that
            // content is the byte ranges, and any other bytes fail to verify.
            CmsSignedData cms = new CmsSignedData(new CmsProcessableByteArray(signedContent), this.signedDocument);
            SignerInformationStore signers = cms.GetSignerInfos();
            // recupero la lista dei certificati
            IStore<X509Certificate> certs = cms.GetCertificates();
            ICollection<SignerInformation> c = signers.GetSigners();
            // As in Verify(): no signers means false, and one failing or throwing signer makes the
            // result false.
            bool toReturn = c.Count > 0;
            foreach (SignerInformation signer in c)
            {
                // prendo il certificato
                X509Certificate cert = GetCertificate(signer, certs);
                try
                {
                    bool res = signer.Verify(cert);
                    toReturn = toReturn && res;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.StackTrace);
                    toReturn = false;
                }
            }
            return toReturn;
        }

        private static X509Certificate GetCertificate(SignerInformation signer, IStore<X509Certificate> cmsCertificates)
        {
            // prendo il certificato
            X509Certificate cert = null;
            // cerco il certificato
            // costruisco il selettore
            X509CertStoreSelector selector = new X509CertStoreSelector();
            // Matches on the issuer and serial number from SignerID. If several certificates
            // match, the first enumerated is used; if none match, the result is null.
            selector.Issuer = signer.SignerID.Issuer;
            selector.SerialNumber = signer.SignerID.SerialNumber;
            // prendo i certificati corrispondenti al selettore
            ICollection<X509Certificate> certCollection = new List<X509Certificate>(cmsCertificates.EnumerateMatches(selector));
            if (certCollection.Count > 0)
            {
                IEnumerator ce = certCollection.GetEnumerator();
                ce.MoveNext();
                cert = (X509Certificate)ce.Current;
            }
            return cert;
        }
    }
}
