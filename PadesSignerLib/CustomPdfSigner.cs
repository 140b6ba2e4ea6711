/*
 * Signs a PDF with an external signer through iTextSharp's deferred signing. Sign opens the source
 * and creates a signature stamper, trying append mode first and a full rewrite if that fails.
 * SignPDFFile then sets up the appearance and signature dictionary, reserves space for /Contents,
 * collects the bytes to be signed, gets a CMS from the CustomDigitalSigner and writes it into the
 * reserved space. The properties only store settings and are read when SignPDFFile runs, so they
 * must be set before Sign.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.X509;
using PadesSignerLib.Internal;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace PadesSignerLib
{
    public class CustomPdfSigner
    {
        /// <summary>
        /// LastPage and Auto share the value -1. LastPage works because any SignatureOnPage below 1
        /// selects the last page, and Auto in any of the four position properties selects the
        /// default rectangle.
        /// </summary>
        public const int LastPage = -1;
        public const int Auto = -1;
        private const int SIGNATURESIZE = 9000;
        private float fontSize = 7;
        private CustomDigitalSigner _digitalSigner;
        private X509Certificate2 _signerCert;
        private X509Certificate2 _authCert;
        private bool addCACertificate = false;

        private string signatureMessage;
        private string signatureReason;


        private string signatureContact;

        private string signatureLocation;
        private bool signatureVisible;

        private int signatureOnPage;
        private int signaturePositionLowerLeftX;
        private int signaturePositionLowerLeftY;
        private int signaturePositionUpperRightX;
        private int signaturePositionUpperRightY;

        /// <summary>
        /// Read-only here: the client comes from the CustomDigitalSigner, and the two-certificate
        /// constructor builds one with no client.
        /// </summary>
        public ITsaClient TsaClient
        {
            get
            {
                return _digitalSigner.TsaClient;
            }
        }

        /// <summary>
        /// Defaults to true, so unless CAdES is set to false the subfilter is ETSI.CAdES.detached
        /// and the signer is asked for CAdES.
        /// </summary>
        private bool cades = true;

        public bool AddCACertificate
        {
            get
            {
                return addCACertificate;
            }
            set
            {
                this.addCACertificate = value;
            }
        }

        public float FontSize
        {
            get
            {
                return fontSize;
            }
            set
            {
                fontSize = value;
            }
        }

        public string SignatureMessage
        {
            get
            {
                return signatureMessage;
            }
            set
            {
                this.signatureMessage = value;
            }
        }

        public string SignatureReason
        {
            get
            {
                return signatureReason;
            }
            set
            {
                signatureReason = value;
            }
        }

        public string SignatureContact
        {
            get
            {
                return signatureContact;
            }
            set
            {
                signatureContact = value;
            }
        }

        public string SignatureLocation
        {
            get
            {
                return signatureLocation;
            }
            set
            {
                this.signatureLocation = value;
            }
        }

        public bool SignatureVisible
        {
            get
            {
                return signatureVisible;
            }
            set
            {
                signatureVisible = value;
            }
        }

        /// <summary>
        /// When signing, values below 1 (the default 0 and LastPage included) and values above the
        /// page count both resolve to the last page.
        /// </summary>
        public int SignatureOnPage
        {
            get
            {
                return signatureOnPage;
            }
            set
            {
                this.signatureOnPage = value;
            }
        }

        /// <summary>
        /// The four position values default to 0, which is not Auto, so a visible signature with
        /// none of them set gets the rectangle (0, 0)-(0, 0).
        /// </summary>
        public int SignaturePositionLowerLeftX
        {
            get
            {
                return signaturePositionLowerLeftX;
            }
            set
            {
                signaturePositionLowerLeftX = value;
            }
        }

        public int SignaturePositionLowerLeftY
        {
            get
            {
                return signaturePositionLowerLeftY;
            }
            set
            {
                signaturePositionLowerLeftY = value;
            }
        }

        public int SignaturePositionUpperRightX
        {
            get
            {
                return signaturePositionUpperRightX;
            }
            set
            {
                signaturePositionUpperRightX = value;
            }
        }

        public int SignaturePositionUpperRightY
        {
            get
            {
                return signaturePositionUpperRightY;
            }
            set
            {
                signaturePositionUpperRightY = value;
            }
        }

        public bool CAdES
        {
            get
            {
                return cades;
            }
            set
            {
                this.cades = value;
            }
        }

        /// <summary>
        /// Converted to encoded image bytes through System.Drawing's ImageConverter at signing
        /// time; when set, the appearance shows this graphic beside the description.
        /// </summary>
        public System.Drawing.Image SignatureImg { get; set; }

        public CustomPdfSigner(X509Certificate2 signerCert, X509Certificate2 authCert)
        {
            _signerCert = signerCert;
            _authCert = authCert;
            // Builds a CustomDigitalSigner with no time-stamp client around signerCert, passing
            // SHA-256 as the hash name.
            _digitalSigner = new CustomDigitalSigner(new X509Certificate2Signature(signerCert, "SHA-256"));
        }

        public CustomPdfSigner(CustomDigitalSigner signer)
        {
            // The certificate placed in the chain is read later from
            // signer.SignatureCreater.SignerCert, as with the other constructor.
            _digitalSigner = signer;
        }

        public void Sign(Stream sourceStream, Stream destinationStream)
        {

            PdfReader reader = new PdfReader(sourceStream);
            // The flag is static, so it stays set for every later PdfReader in the process,
            // including the one built in the retry below.
            PdfReader.AllowOpenWithFullPermissions = true;
            PdfStamper stamper;

            try
            {
                // Append mode writes an incremental update after the existing bytes, so earlier
                // content and signatures keep their byte ranges; '\0' keeps the PDF version and
                // null means no temporary file.
                stamper = PdfStamper.CreateSignature(reader, destinationStream, '\0', null, true);
            }
            catch (iTextSharp.text.DocumentException)
            {
                reader.Close();
                // The reader is rebuilt from the same stream because the first reader was closed.
                // The first reader read the stream to its end, so it is read again from the start.
                sourceStream.Position = 0;
                reader = new PdfReader(sourceStream);
                // Append false rewrites the whole file, so any earlier signature in the source no
                // longer covers the bytes it signed.
                stamper = PdfStamper.CreateSignature(reader, destinationStream, '\0', null, false);
            }

            SignPDFFile(reader, stamper);
        }

        /// <summary>
        /// Reserves a fixed-size /Contents hole and hashes every byte outside it through the
        /// external signer. The CMS bytes are then written into the hole as hex. The steps must run
        /// in this order, because PreClose fixes the byte ranges that RangeStream returns.
        /// </summary>
        private void SignPDFFile(PdfReader reader, PdfStamper stamper)
        {
            Image img = null;

            if (SignatureImg != null) img = Image.GetInstance((byte[])new System.Drawing.ImageConverter().ConvertTo(SignatureImg, typeof(byte[])));

            // The chain holds only the signer's own certificate, parsed from its DER bytes into
            // BouncyCastle form; its CN later becomes the signature's /Name.
            X509Certificate2 acert = _digitalSigner.SignatureCreater.SignerCert;
            Org.BouncyCastle.X509.X509CertificateParser cp = new Org.BouncyCastle.X509.X509CertificateParser();
            Org.BouncyCastle.X509.X509Certificate[] chain = { cp.ReadCertificate(acert.RawData) };

            PdfSignatureAppearance appearance = stamper.SignatureAppearance;

            // Taken once in local time and reused for the dictionary's /M date below, so both
            // record the same moment.
            appearance.SignDate = DateTime.Now;
            appearance.Reason = signatureReason;
            appearance.Contact = signatureContact;
            appearance.Location = signatureLocation;

            // NOT_CERTIFIED makes this an approval signature rather than a certification, so later
            // changes and signatures remain allowed.
            appearance.CertificationLevel = PdfSignatureAppearance.NOT_CERTIFIED;
            // Only pages 1 to NumberOfPages are kept. For a 3-page file, SignatureOnPage 0, -1 or
            // 7 all give page 3, while 2 stays 2.
            int signPage = signatureOnPage;
            if (signPage < 1)
            {
                signPage = reader.NumberOfPages;
            }
            else if (signPage > reader.NumberOfPages)
            {
                signPage = reader.NumberOfPages;
            }
            
            // If any one coordinate is Auto, all four are replaced, so a partly set rectangle is
            // discarded. On a 595-point-wide page this gives (297, 30)-(565, 80): the right half
            // of a 50-point strip near the bottom. The fields keep Auto for the next document.
            int lowerLeftX = signaturePositionLowerLeftX, lowerLeftY = signaturePositionLowerLeftY, upperRightX = signaturePositionUpperRightX, upperRightY = signaturePositionUpperRightY;
            if (signaturePositionLowerLeftX == CustomPdfSigner.Auto || signaturePositionLowerLeftY == CustomPdfSigner.Auto || signaturePositionUpperRightX == CustomPdfSigner.Auto || signaturePositionUpperRightY == CustomPdfSigner.Auto)
            {
                Rectangle psize = reader.GetPageSize(signPage);
                lowerLeftX = (int)(psize.Width / 2);
                lowerLeftY = 30;
                upperRightX = (int)(psize.Width - 30);
                upperRightY = 80;
            }

            // Without SetVisibleSignature the field gets an empty rectangle: an invisible signature.
            if (signatureVisible) appearance.SetVisibleSignature(new iTextSharp.text.Rectangle(lowerLeftX, lowerLeftY, upperRightX, upperRightY), signPage, null);
            // The private key argument is null because the signature value is produced by the
            // external signer after PreClose.
            appearance.SetCrypto(null, chain, null, null);

            appearance.Acro6Layers = true;
            // FontSize applies only to the description text; it defaults to 7 points.
            appearance.Layer2Font = iTextSharp.text.FontFactory.GetFont("Helvetica", fontSize);

            // When no message is set, the appearance keeps its own default description text.
            if (signatureMessage != null) appearance.Layer2Text = signatureMessage;

            if (img == null)
            {
                appearance.Render = PdfSignatureAppearance.SignatureRender.Description;
            }
            else
            {
                appearance.Render = PdfSignatureAppearance.SignatureRender.GraphicAndDescription;
                appearance.SignatureGraphic = img;
            }

            // AdobePpkms becomes /Filter and the second argument /SubFilter: ETSI.CAdES.detached
            // when cades is true, adbe.pkcs7.detached otherwise.
            PdfSignature dic = new PdfSignature(PdfName.AdobePpkms, cades ? (new PdfName("ETSI.CAdES.detached")) : PdfName.AdbePkcs7Detached);
            dic.Date = new PdfDate(appearance.SignDate);

            // Taken from the CN of the signer certificate's subject.
            dic.Name = PdfPkcs7.GetSubjectFields(chain[0]).GetField("CN");
            if (appearance.Reason != null) dic.Reason = appearance.Reason;
            if (appearance.Location != null) dic.Location = appearance.Location;
            // Setting CryptoDictionary makes iText write this dictionary instead of building one
            // from the SetCrypto values.
            appearance.CryptoDictionary = dic;

            // Maps each key whose value is filled in after PreClose to the bytes reserved for it;
            // here that is only /Contents.
            System.util.NullValueDictionary<PdfName, int> exc = new System.util.NullValueDictionary<PdfName, int>();
            // The value is in bytes of the written file. Each signature byte becomes two hex
            // digits, plus the two angle brackets: 9000 * 2 + 2 = 18002. A time-stamp client adds
            // the size it estimates for its token.
            int signatureSize = SIGNATURESIZE + (TsaClient != null ? TsaClient.GetTokenSizeEstimate() : 0);
            exc[PdfName.Contents] = signatureSize * 2 + 2;
            // After PreClose the file layout is fixed, so nothing on the appearance or dictionary
            // may change; only the values reserved in exc can still be written.
            appearance.PreClose(exc);


            // CustomDigitalSigner.Sign copies these into its DigitalSigner. Detached must be true
            // because the CMS covers the PDF byte ranges without embedding them.
            _digitalSigner.AddCaCertificate = addCACertificate;
            _digitalSigner.TsaClient = TsaClient;
            _digitalSigner.Cades = cades;
            _digitalSigner.Multisignature = false;
            _digitalSigner.Detached = true;

            // The range stream is read fully into memory 8192 bytes at a time, because the signer
            // takes one byte array; a large PDF is therefore held whole in memory.
            Stream s = appearance.RangeStream;
            MemoryStream ss = new MemoryStream();
            byte[] buf = new byte[8192];
            int n;

            while ((n = s.Read(buf, 0, 8192)) > 0)
            {
                ss.Write(buf, 0, n);
            }

            // The certificate is identified by its serial number and DER bytes. ToByteArray
            // returns the CMS re-encoded by SignedDocument, which is DER even if the signer
            // produced PEM or Base64.
            byte[] content = _digitalSigner.Sign(ss.ToArray(), new CertificateInfo { Id = _digitalSigner.SignatureCreater.SignerCert.SerialNumber, RawValue = _digitalSigner.SignatureCreater.SignerCert.RawData }).ToByteArray();

            // The CMS is zero-padded to exactly signatureSize, because the hex written by Close
            // must match the reserved length. A CMS longer than that, for example one with a
            // large chain, makes Array.Copy throw.
            byte[] paddedSig = new byte[signatureSize];
            System.Array.Copy(content, 0, paddedSig, 0, content.Length);

            PdfDictionary dic2 = new PdfDictionary();
            // Written as a hex string so its length is signatureSize * 2 + 2, the length reserved
            // in exc.
            dic2.Put(PdfName.Contents, new PdfString(paddedSig).SetHexWriting(true));
            // Close must receive exactly the keys reserved in PreClose; it writes /Contents into
            // the reserved space and finishes the output stream.
            appearance.Close(dic2);
        }

    }
}
