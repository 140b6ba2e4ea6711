/*
 * Identifies a certificate by hashes of its issuer's subject name and public key plus its serial
 * number, stored as an ASN.1 sequence through Asn1Block. The issuer-based constructor hashes both
 * issuer values with the algorithm named by the OID. The parameterless constructor sets only the
 * SHA-1 default, leaving the rest for Decode to fill. Encode and Decode walk the same four fields
 * in the same order, so a change to one must be made in the other.
 */
using DorreTor.UtilAsn1Codec;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

namespace DorreTor.CertificatesBase
{
    public class CertID : IAsn1Serializable
    {
        public ObjectId HashAlgorithm
        {
            get { return m_HashAlgorithm; }
            set { m_HashAlgorithm = value; }
        }
        public byte[] IssuerNameHash
        {
            get { return m_IssuerNameHash; }
            set { m_IssuerNameHash = value; }
        }
        public byte[] IssuerKeyHash
        {
            get { return m_IssuerKeyHash; }
            set { m_IssuerKeyHash = value; }
        }
        public CertificateSerialNumber SerialNumber
        {
            get { return m_SerialNumber; }
            set { m_SerialNumber = value; }
        }

        private const int CERT_HASH_LEN = 20;
        private const int HASH_ALGORITHM_LENGTH = 20;

        private ObjectId m_HashAlgorithm;
        private byte[] m_IssuerNameHash;
        private byte[] m_IssuerKeyHash;
        private CertificateSerialNumber m_SerialNumber;

        public CertID()
        {
            m_HashAlgorithm = ObjectId.Sha1;
        }

        /// <summary>
        /// Only the SHA-1 and RsaWithSha256 OIDs are recognised, and any other throws
        /// CertificateConfigurationException; the caller must dispose the returned object.
        /// </summary>
        private System.Security.Cryptography.HashAlgorithm MakeHashAlgorithm(ObjectId oid)
        {
            if (oid.Equals(ObjectId.Sha1))
                return new System.Security.Cryptography.SHA1Managed();
            if (oid.Equals(ObjectId.RsaWithSha256))
                return new System.Security.Cryptography.SHA256Managed();
            throw new CertificateConfigurationException("Do not know how to create a specified hash algorithm: {0}", oid);
        }

        public CertID(X509Certificate2 issuer, CertificateSerialNumber serialNumber, ObjectId hashAlgorithm)
        {
            // One hash object serves both digests, since ComputeHash starts fresh on each call.
            using (var hash = MakeHashAlgorithm(hashAlgorithm))
            {
                m_IssuerKeyHash = hash.ComputeHash(issuer.PublicKey.EncodedKeyValue.RawData);
                m_IssuerNameHash = hash.ComputeHash(issuer.SubjectName.RawData);
            }
            m_SerialNumber = serialNumber;
            m_HashAlgorithm = hashAlgorithm;
        }

        public void Encode(Asn1Block buf)
        {
            buf.StartSequence();
            EncodeHashAlgorithm(buf);
            buf.AddOctetString(m_IssuerNameHash);
            buf.AddOctetString(m_IssuerKeyHash);
            m_SerialNumber.Encode(buf);
            buf.EndSequence();
        }

        private void EncodeHashAlgorithm(Asn1Block buf)
        {
            // The OID sits alone in its own nested sequence, with nothing after it.
            buf.StartSequence();
            buf.AddOid(m_HashAlgorithm);
            buf.EndSequence();
        }

        private void DecodeHashAlgorithm(Asn1Block buf)
        {
            var decoder = new Asn1SequenceDecoder(buf);
            m_HashAlgorithm = buf.ReadOid();
            decoder.End();
        }

        /// <summary>
        /// Reads in the order Encode writes: algorithm sequence, name hash, key hash, serial
        /// number; seq.End then closes the outer sequence.
        /// </summary>
        public void Decode(Asn1Block buf)
        {
            var seq = new Asn1SequenceDecoder(buf);
            DecodeHashAlgorithm(buf);
            m_IssuerNameHash = buf.ReadOctetString();
            m_IssuerKeyHash = buf.ReadOctetString();
            // A new serial object is made on each decode rather than reusing one set earlier.
            m_SerialNumber = new CertificateSerialNumber();
            m_SerialNumber.Decode(buf);
            seq.End();
        }
    }
}
