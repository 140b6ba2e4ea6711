using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using AlgorithmManagerLayer;
using iTextSharp.text.pdf;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Ess;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;
using AttributeTable = Org.BouncyCastle.Asn1.Cms.AttributeTable;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace PadesSignerLib.Internal
{
    /// <summary>
    /// Builds the CMS SignedData around a signature made outside: the callback gets the DER of the
    /// signed attributes and returns their RSA signature with SHA-256, as the ISigner that
    /// PadesLibrary makes ("SHA-256") gives it.
    /// </summary>
    internal class DigitalSigner
    {
        public ITsaClient TsaClient { get; set; }
        public bool Detached { get; set; }
        public bool Cades { get; set; }
        public bool AddCaCertificate { get; set; }

        /// <summary>
        /// Signed attributes: content type, message digest (SHA-256 of data), signing time and, for
        /// CAdES, the signing-certificate-v2. With a TsaClient the signer gets the time-stamp token
        /// over its signature value, the imprint hashed as AlgorithmManager decides, the same
        /// algorithm the time-stamp request names. The last argument has no use here.
        /// </summary>
        public byte[] Sign(byte[] data, CertificateInfo cert, Func<byte[], CertificateInfo, byte[]> signCallback, bool unused)
        {
            X509CertificateParser parser = new X509CertificateParser();
            X509Certificate signerCert = parser.ReadCertificate(cert.RawValue);

            AttributeTable signedAttributes = new AttributeTable(new Asn1EncodableVector());
            if (Cades)
            {
                byte[] certHash;
                using (SHA256 sha256 = SHA256.Create()) certHash = sha256.ComputeHash(cert.RawValue);
                IssuerSerial issuerSerial = new IssuerSerial(new GeneralNames(new GeneralName(signerCert.IssuerDN)), new DerInteger(signerCert.SerialNumber));
                signedAttributes = signedAttributes.Add(PkcsObjectIdentifiers.IdAASigningCertificateV2, new SigningCertificateV2(new EssCertIDv2(certHash, issuerSerial)));
            }

            List<X509Certificate> certificates = new List<X509Certificate> { signerCert };
            if (AddCaCertificate)
            {
                X509Chain chain = new X509Chain();
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                chain.Build(new X509Certificate2(cert.RawValue));
                for (int i = 1; i < chain.ChainElements.Count; i++)
                    certificates.Add(parser.ReadCertificate(chain.ChainElements[i].Certificate.RawData));
            }

            CmsSignedDataGenerator generator = new CmsSignedDataGenerator();
            generator.AddSignerInfoGenerator(new SignerInfoGeneratorBuilder()
                .WithSignedAttributeGenerator(new DefaultSignedAttributeTableGenerator(signedAttributes))
                .Build(new CallbackSignatureFactory(toSign => signCallback(toSign, cert)), signerCert));
            generator.AddCertificates(CollectionUtilities.CreateStore(certificates));
            CmsSignedData signedData = generator.Generate(new CmsProcessableByteArray(data), !Detached);

            if (TsaClient != null)
            {
                SignerInformation signer = signedData.GetSignerInfos().GetSigners()[0];
                byte[] imprint;
                using (HashAlgorithm hash = AlgorithmManager.GetHashAlgorithm()) imprint = hash.ComputeHash(signer.GetSignature());
                Asn1Object token = Asn1Object.FromByteArray(TsaClient.GetTimeStampToken(null, imprint));
                AttributeTable unsignedAttributes = new AttributeTable(new Asn1EncodableVector()).Add(PkcsObjectIdentifiers.IdAASignatureTimeStampToken, token);
                signer = SignerInformation.ReplaceUnsignedAttributes(signer, unsignedAttributes);
                signedData = CmsSignedData.ReplaceSigners(signedData, new SignerInformationStore(signer));
            }

            return signedData.GetEncoded(Asn1Encodable.Der);
        }

        /// <summary>
        /// BouncyCastle writes the signed attributes into Stream and takes the signature from
        /// Collect, which hands the bytes to the external signer.
        /// </summary>
        private class CallbackSignatureFactory : ISignatureFactory, IStreamCalculator<IBlockResult>, IBlockResult
        {
            private readonly Func<byte[], byte[]> sign;
            private readonly MemoryStream stream = new MemoryStream();

            public CallbackSignatureFactory(Func<byte[], byte[]> sign)
            {
                this.sign = sign;
            }

            public object AlgorithmDetails => new AlgorithmIdentifier(PkcsObjectIdentifiers.Sha256WithRsaEncryption, DerNull.Instance);

            public IStreamCalculator<IBlockResult> CreateCalculator() => new CallbackSignatureFactory(sign);

            public Stream Stream => stream;

            public IBlockResult GetResult() => this;

            public byte[] Collect() => sign(stream.ToArray());

            public int Collect(byte[] buf, int off)
            {
                byte[] signature = Collect();
                signature.CopyTo(buf, off);
                return signature.Length;
            }

            public int GetMaxResultLength() => 512;
        }
    }
}
