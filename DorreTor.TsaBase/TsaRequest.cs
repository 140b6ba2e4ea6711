/*
 * Builds and parses a time-stamp request: a sequence of version, message imprint, and then the
 * optional policy, nonce and certificate flag. Init gives each new request a random non-negative
 * nonce and the baseline policy. Encode leaves out a null policy, a zero nonce and a false flag.
 * Decode first resets those three to the same empty values, then reads whichever of them are
 * present, in that order.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using DorreTor.UtilAsn1Codec;

namespace DorreTor.TsaBase
{
  public class TsaRequest : IAsn1Serializable
  {
    public static readonly ObjectId TsaBaselinePolicy = new ObjectId(new[] { 0, 4, 0, 2023, 1, 1 });

    long m_Version = 1;
    ObjectId m_TsaPolicy;
    long m_Nonce;
    bool m_CertificateRequired;
    TsaMessageImprint m_Imprint;

    public TsaMessageImprint Imprint {
      get { return m_Imprint; }
      set { m_Imprint = value; }
    }

    public long Version {
      get { return m_Version; }
      set { m_Version = value; }
    }

    public ObjectId TsaPolicy {
      get { return m_TsaPolicy; }
      set { m_TsaPolicy = value; }
    }

    public long Nonce {
      get { return m_Nonce; }
      set { m_Nonce = value; }
    }

    public bool CertificateRequired {
      get { return m_CertificateRequired; }
      set { m_CertificateRequired = value; }
    }

    #region Constructors

    public TsaRequest()
    {
      Init();
    }

    public TsaRequest(TsaMessageImprint imprint)
    {
      Init();
      m_Imprint = imprint;
    }

    void Init()
    {
      var rand = new byte[8];
      using (var rng = RandomNumberGenerator.Create()) {
        rng.GetBytes(rand);
      }
      // Masking with long.MaxValue clears the sign bit, so the nonce lies in 0..long.MaxValue. A
      // result of zero would make Encode leave the nonce out.
      m_Nonce = BitConverter.ToInt64(rand, 0) & long.MaxValue;
      m_TsaPolicy = TsaBaselinePolicy;
    }

    #endregion

    #region IAsn1Serializable Members

    public void Encode(Asn1Block buf)
    {
      buf.StartSequence();
      buf.AddInteger(m_Version);
      // The imprint has to be set first, because the parameterless constructor leaves it null.
      m_Imprint.Encode(buf);
      if (m_TsaPolicy != null) buf.AddOid(m_TsaPolicy);
      if (m_Nonce != 0) buf.AddInteger(m_Nonce);
      if (m_CertificateRequired) {
        buf.AddBoolean(m_CertificateRequired);
      }
      buf.EndSequence();
    }

    public void Decode(Asn1Block buf)
    {
      var requestSeq = new Asn1SequenceDecoder(buf);
      m_Version = buf.ReadInteger();
      m_Imprint = new TsaMessageImprint();
      m_Imprint.Decode(buf);
      m_TsaPolicy = null;
      m_Nonce = 0;
      m_CertificateRequired = false;
      // Each optional field is read only if data remains and the next tag matches. So a request
      // without a policy can still supply a nonce, and a missing field keeps the empty value set
      // just above.
      if (buf.Location != buf.DataSize && buf.PeekTag() == Asn1Tag.OID)
        m_TsaPolicy = buf.ReadOid();
      if (buf.Location != buf.DataSize && buf.PeekTag() == Asn1Tag.Integer)
        m_Nonce = buf.ReadInteger();
      if (buf.Location != buf.DataSize && buf.PeekTag() == Asn1Tag.BOOLEAN) {
        m_CertificateRequired = buf.ReadBoolean();
      }
      requestSeq.End();
    }

    #endregion

    public override string ToString()
    {
      var rv = new StringBuilder("Tsa request(");
      rv.Append("\r\nImprint:").Append(Asn1Util.BytesToString(m_Imprint?.HashedMessage, false));
      rv.Append("\r\nNonce:").Append(Nonce);
      rv.Append(")");
      return rv.ToString();
    }
  }
}
