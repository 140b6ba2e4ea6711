/*
 * Identifies a time-stamp signer, either by issuer name plus certificate serial number or by
 * subject key identifier. Building from a certificate fills the issuer-and-serial form, which is
 * the only form Encode writes. Decode accepts both forms and picks one by checking whether the
 * next tag is a sequence.
 */
using System.Security.Cryptography.X509Certificates;
using DorreTor.CertificatesBase;
using DorreTor.UtilAsn1Codec;

namespace DorreTor.TsaBase
{
  public class TsaSignerIdentifier : IAsn1Serializable
  {
    X500DistinguishedName m_Issuer;
    CertificateSerialNumber m_SerialNumber;
    byte[] m_SubjectKeyIdentifier;

    public X500DistinguishedName Issuer {
      get { return m_Issuer; }
      set { m_Issuer = value; }
    }

    public CertificateSerialNumber SerialNumber {
      get { return m_SerialNumber; }
      set { m_SerialNumber = value; }
    }

    public byte[] SubjectKeyIdentifier {
      get { return m_SubjectKeyIdentifier; }
      set { m_SubjectKeyIdentifier = value; }
    }

    /// <summary>
    /// Both parts must be present. Otherwise Encode writes nothing and ToString falls back to the
    /// key identifier.
    /// </summary>
    public bool HasIssuerAndSerialNumber => m_SerialNumber != null && m_Issuer != null;

    public TsaSignerIdentifier(X509Certificate2 cert)
    {
      // A null certificate leaves every field null, so the identifier then encodes to nothing.
      if (cert != null) {
        m_Issuer = cert.IssuerName;
        m_SerialNumber = new CertificateSerialNumber(cert.SerialNumber);
      }
    }

    public void Encode(Asn1Block buf)
    {
      if (HasIssuerAndSerialNumber) {
        buf.StartSequence();
        // The issuer's raw DER is copied in as it is, without encoding the name again.
        buf.AddData(m_Issuer.RawData);
        m_SerialNumber.Encode(buf);
        buf.EndSequence();
      }
    }

    public void Decode(Asn1Block buf)
    {
      if (buf.PeekTag() == Asn1Tag.Sequence) {
        var issuerAndSerial = new Asn1SequenceDecoder(buf);
        m_Issuer = new X500DistinguishedName(buf.ReadWithTag(Asn1Tag.Sequence));
        m_SerialNumber = new CertificateSerialNumber();
        m_SerialNumber.Decode(buf);
        issuerAndSerial.End();
      }
      else {
        // For any tag other than a sequence, the next element is read with the OctetString tag as
        // the subject key identifier.
        m_SubjectKeyIdentifier = buf.Read(Asn1Tag.OctetString);
      }
    }

    public override string ToString()
    {
      if (HasIssuerAndSerialNumber) {
        return "Certificate " + m_SerialNumber + " issued by " + m_Issuer.Name;
      }

      return Asn1Util.BytesToString(m_SubjectKeyIdentifier);
    }
  }
}
