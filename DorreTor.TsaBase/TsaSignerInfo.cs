/*
 * Builds and reads one signer entry of an RFC 3161 signed timestamp token over the library's ASN.1
 * buffer. Setting a certificate derives the signer identifier, certificate hash and signature
 * algorithm that Encode writes. Encode writes the version, identifier, digest algorithm and signed
 * attributes, then signs the attributes with the certificate's RSA private key. Decode reads the
 * same layout back and keeps the raw attribute bytes and signature. ValidateSignature then checks
 * that signature against the certificate's public key.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using DorreTor.UtilAsn1Codec;

namespace DorreTor.TsaBase
{
    /// <summary>
    /// Represents one sigature of an RFC 3161 Signed Data message.
    /// </summary>
    /// 
    public class TsaSignerInfo : IAsn1Serializable
    {
        private X509Certificate2 m_SigningCert;
        private TsaSignerIdentifier m_SignerIdentifier;

        /// <summary>
        /// Created up front so Decode can fill its AlgorithmId in place and Encode can read
        /// HashedMessage.
        /// </summary>
        private TsaMessageImprint m_Digest = new TsaMessageImprint();

        /// <summary>
        /// Hash of the whole signing certificate, written into the signing-certificate attribute.
        /// </summary>
        private byte[] m_SigningCertHash;
        private ObjectId m_SignatureAlgorithm;
        private byte[] m_Signature;
        /// <summary>
        /// Attribute bytes captured by Decode with the first tag rewritten to SET;
        /// ValidateSignature verifies the signature over these bytes.
        /// </summary>
        private byte[] m_SignedAttrs;

        /// <summary>
        /// Raw bytes of signature
        /// </summary>
        public byte[] Signature
        {
            get { return this.m_Signature; }
        }

        /// <summary>
        /// Certificate used to sign the TSA token
        /// </summary>
        public X509Certificate2 SigningCert
        {
            get { return this.m_SigningCert; }
            // One assignment keeps the certificate, identifier, hash and algorithm consistent; the
            // algorithm OID comes from the public key, not from a separate signature setting.
            set
            {
                m_SigningCert = value;
                m_SignerIdentifier = new TsaSignerIdentifier(value);
                m_SigningCertHash = value.GetCertHash();
                m_SignatureAlgorithm = new ObjectId(value.PublicKey.Oid.Value);
            }
        }

        /// <summary>
        /// Signer identifier
        /// </summary>
        public TsaSignerIdentifier SignerIdentifier
        {
            get { return m_SignerIdentifier; }
            set { m_SignerIdentifier = value; }
        }

        /// <summary>
        /// Data to be stamped
        /// </summary>
        public TsaMessageImprint Digest
        {
            get { return m_Digest; }
            set
            {
                m_Digest = value;
            }
        }

        /// <summary>
        /// Instantiate empty signer info for parsing
        /// </summary>
        public TsaSignerInfo()
        {
        }

        /// <summary>
        /// Instantiate empty signer info to use with given certificate
        /// </summary>
        public TsaSignerInfo(X509Certificate2 cert)
        {
            this.SigningCert = cert;
        }

        /// <summary>
        /// Writes three attributes inside an explicit [0]: content type, message digest of the
        /// stamped data, and the signing-certificate hash. In each, MarkFixup records where the SET
        /// tag starts and PatchTagSize fills in its length once the contents are written.
        /// </summary>
        private void EncodeAttributes(Asn1Block buf)
        {
            buf.StartExplicit(Asn1Tag.Cons0);
            buf.StartSequence();

            buf.AddOid(TsaBaseUtil.AttrContentTypeOid);
            buf.MarkFixup();
            buf.AddTag(Asn1Tag.Set);
            buf.AddOid(TsaBaseUtil.TimestampInfoOid);
            buf.PatchTagSize();
            buf.EndSequence();

            buf.StartSequence();
            buf.AddOid(TsaBaseUtil.MessageDigestOid);
            buf.MarkFixup();
            buf.AddTag(Asn1Tag.Set);
            buf.AddOctetString(m_Digest.HashedMessage);
            buf.PatchTagSize();
            buf.EndSequence();

            buf.StartSequence();
            buf.AddOid(TsaBaseUtil.SigningCertificateOid);
            buf.MarkFixup();
            buf.AddTag(Asn1Tag.Set);
            buf.StartSequence();
            buf.StartSequence();
            buf.StartSequence();
            buf.AddOctetString(m_SigningCertHash);
            buf.EndSequence();
            buf.EndSequence();
            buf.EndSequence();
            buf.PatchTagSize();
            buf.EndSequence();

            buf.EndExplicit();
        }

        private void DecodeAttributes(Asn1Block buf)
        {
            // Consumes the [0] block so the caller can measure the attribute bytes it spanned.
            Asn1SequenceDecoder seq = new Asn1SequenceDecoder(buf, Asn1Tag.Cons0);
            seq.End();
        }

        /// <summary>
        /// Encode signer to the buffer
        /// </summary>
        public void Encode(Asn1Block buf)
        {
            buf.StartSequence();

            // The version must follow the identifier form: 1 for issuer and serial number,
            // otherwise 3. Decode rejects tokens that break this pairing.
            int version = (m_SignerIdentifier.HasIssuerAndSerialNumber) ? 1 : 3;
            buf.AddInteger(version);
            m_SignerIdentifier.Encode(buf);

            buf.StartSequence();
            m_Digest.AlgorithmId.Encode(buf);
            buf.EndSequence();

            // The attribute bytes are located by buffer size before and after encoding. For
            // example, 120 before and 245 after gives a 125-byte copy.
            int startAttrPos = buf.DataSize;
            EncodeAttributes(buf);
            int endAttrPos = buf.DataSize;
            int attrSize = endAttrPos - startAttrPos;

            //
            // Make a copy of encoded attributes and modify first tag in copy to be 0x31 -
            // we need to use modified tag while calculating signature
            //
            
            byte[] saveAttrs = buf.GetBytes(startAttrPos, attrSize);
            // The signature covers the attributes tagged as a SET, while the token carries them
            // under the [0] tag. Without this swap, verifiers would compute a different hash.
            saveAttrs[0] = (byte)Asn1Tag.Set;

            buf.StartSequence();
            buf.AddOid(m_SignatureAlgorithm);
            buf.EndSequence();

            // The signature is computed only once; later Encode calls reuse the cached bytes even
            // if the digest has changed since.
            if (m_Signature == null)
            {
                if (!this.m_SigningCert.HasPrivateKey)
                {
                    throw new TsaConfigurationException("Signing certificate does not have a private key");
                }

                // The certificate keeps its key object, so it is not disposed here.
                AsymmetricAlgorithm key = this.m_SigningCert.PrivateKey;
                {
                    RSACryptoServiceProvider rsa = key as RSACryptoServiceProvider;
                    if (null == rsa)
                    {
                        throw new TsaConfigurationException("Signing certificate private key does not support RSA");
                    }

                    // The digest hash algorithm is used for both the message imprint and the
                    // signature.
                    using (HashAlgorithm hash = TsaBaseUtil.MakeHashAlgorithm(m_Digest.AlgorithmId))
                    {
                        m_Signature = rsa.SignData(saveAttrs, hash);
                    }
                }
            }

            buf.AddOctetString(m_Signature);

            buf.EndSequence();
        }

        /// <summary>
        /// Decode signer from the buffer
        /// </summary>
        public void Decode(Asn1Block buf)
        {
            Asn1SequenceDecoder seq = new Asn1SequenceDecoder(buf);

            int version = (int) buf.ReadInteger();

            // The identifier is built from whatever certificate is already set before its fields
            // are read from the buffer.
            m_SignerIdentifier = new TsaSignerIdentifier(this.m_SigningCert);
            m_SignerIdentifier.Decode(buf);
            int correctVersion = (m_SignerIdentifier.HasIssuerAndSerialNumber) ? 1 : 3;
            
            if (version != correctVersion)
            {
                throw new TsaDataException("SignerInfo version does not match SignerIdentifier");
            }

            Asn1SequenceDecoder digestSeq = new Asn1SequenceDecoder(buf);
            m_Digest.AlgorithmId.Decode(buf);
            digestSeq.End();

            int startAttrPos = buf.Location;
            DecodeAttributes(buf);
            m_SignedAttrs = buf.GetBytes(startAttrPos, buf.Location - startAttrPos);
            // Rewritten the same way as in Encode, so verification hashes exactly what the signer
            // hashed.
            m_SignedAttrs[0] = (byte)Asn1Tag.Set;

            Asn1SequenceDecoder signSeq = new Asn1SequenceDecoder(buf);
            m_SignatureAlgorithm = buf.ReadOid();
            signSeq.End();

            m_Signature = buf.ReadOctetString();

            seq.End();
        }

        /// <summary>
        /// Verifies the signature over the signed attributes, to validate that the token data were not tampered.
        /// </summary>
        internal bool ValidateSignature()
        {
            if (null == this.SigningCert)
            {
                return false;
            }

            // Only the modulus and exponent are copied into a fresh provider, so verification
            // needs no private key material.
            AsymmetricAlgorithm key = this.SigningCert.PublicKey.Key;
            {
                RSA rsa = (RSA)key;
                RSAParameters parms = rsa.ExportParameters(false);

                RSACryptoServiceProvider provider = new RSACryptoServiceProvider();
                RSAParameters newparms = new RSAParameters();
                newparms.Exponent = parms.Exponent;
                newparms.Modulus = parms.Modulus;
                provider.ImportParameters(newparms);

                using (provider)
                using (HashAlgorithm hasher = TsaBaseUtil.MakeHashAlgorithm(this.m_Digest.AlgorithmId))
                {
                    // Uses the attribute bytes captured by Decode and the digest's hash algorithm.
                    return provider.VerifyData(this.m_SignedAttrs, hasher, this.m_Signature);
                }
            }
        }
    }
}
