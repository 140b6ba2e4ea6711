using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using DorreTor.CertificatesBase;
using DorreTor.UtilAsn1Codec;
using static DorreTor.TsaBase.TsaBaseUtil;

namespace DorreTor.TsaBase
{
  public class TsaSignedData : IAsn1Serializable
  {
    byte[] m_RawData;
    TsaSignerInfo m_SignerInfo = new TsaSignerInfo();
    byte[] m_SerialNumber = Guid.NewGuid().ToByteArray();
    long m_Nonce;
    DateTime m_Time = DateTime.UtcNow;
    ObjectId m_DigestAlg = ObjectId.Sha1;
    TsaMessageImprint m_Imprint;
    ObjectId m_PolicyId = TsaRequest.TsaBaselinePolicy;

    public ObjectId PolicyId {
      get { return m_PolicyId; }
      set { m_PolicyId = value; }
    }

    public TsaSignerInfo SignerInfo => m_SignerInfo;

    public byte[] RawData => m_RawData;

    public byte[] SerialNumber {
      get { return m_SerialNumber; }
      set { m_SerialNumber = value; }
    }

    public long Nonce {
      get { return m_Nonce; }
      set { m_Nonce = value; }
    }

    public DateTime Time {
      get { return m_Time; }
      set { m_Time = value; }
    }

    public TsaMessageImprint Imprint {
      get { return m_Imprint; }
      set { m_Imprint = value; }
    }
    #region IAsn1Serializable Members

    public void Encode(Asn1Block buf)
    {
      // SignedData shall conform to CMS syntax (IETF RFC 3852).
      buf.StartSequence();

      // SignedData.version shall be 3
      buf.AddInteger(3);

      // SignedData.digestAlgorithms contains the signer's digest algorithm
      buf.MarkFixup();
      buf.AddTag(Asn1Tag.Set);
      buf.StartSequence();
      buf.AddOid(m_SignerInfo.Digest.AlgorithmId);
      buf.EndSequence();
      buf.PatchTagSize();

      // SignedData.EncapsulatedContentInfo shall be as specified in section 2.1.1
      EncodeContentInfo(buf);

      // SignedData.Certificates shall contain the TSA certificate (i.e. the certificate needed for validating the signature in SignerInfo)
      // and may contain other certificates.
      EncodeCertificates(buf);

      // SignedData.SignerInfos shall contain one SignerInfo of TSA's signature.
      buf.MarkFixup();
      buf.AddTag(Asn1Tag.Set);
      m_SignerInfo.Encode(buf);
      buf.PatchTagSize();

      // End of SignedData
      buf.EndSequence();
    }

    public void Decode(Asn1Block buf)
    {
      var start = buf.Location;

      // SignedData shall conform to CMS syntax (IETF RFC 3852).
      var signedDataSeq = new Asn1SequenceDecoder(buf);

      // SignedData.version shall be 3
      var version = buf.ReadInteger();
      if (version != 3)
        throw new TsaDataException(
          "Unrecognized SignedData version {0} - expected '3'", version);

      // SignedData.digestAlgorithms: the digest algorithm is read from the first entry
      var digestAlgSeq = new Asn1SequenceDecoder(buf, Asn1Tag.Set);
      var seq = new Asn1SequenceDecoder(buf);
      m_DigestAlg = buf.ReadOid();

      seq.End();
      digestAlgSeq.End();

      // SignedData.EncapsulatedContentInfo shall be as specified in section 2.1.1
      DecodeContentInfo(buf);

      // SignedData.Certificates shall contain the TSA certificate (i.e. the certificate needed for validating the signature in SignerInfo)
      // and may contain other certificates.
      DecodeCertificates(buf);

      // SignedData.SignerInfos shall contain one SignerInfo of TSA's signature.
      var signerInfoSeq = new Asn1SequenceDecoder(buf, Asn1Tag.Set);
      m_SignerInfo.Decode(buf);
      signerInfoSeq.End();

      // End of SignedData
      signedDataSeq.End();

      m_RawData = buf.GetBytes(start, buf.Location - start);
    }

    #endregion

    public bool CheckSignature()
    {
      return m_SignerInfo.ValidateSignature();
    }

    /// <summary>
    /// The time-stamp token as the server sent it: the decoded SignedData in a signed-data
    /// ContentInfo.
    /// </summary>
    public byte[] ToTimeStampToken()
    {
      var buf = new Asn1Block();
      buf.StartSequence();
      buf.AddOid(SignedDataOid);
      buf.StartExplicit(Asn1Tag.Cons0);
      buf.AddData(m_RawData);
      buf.EndExplicit();
      buf.EndSequence();
      return buf.GetBuffer();
    }

    void EncodeContentInfo(Asn1Block buf)
    {
      // EncapsulatedContentInfo shall conform to CMS syntax (IETF RFC 3852).
      buf.StartSequence();

      // EncapsulatedContentInfo.eContentType shall be the object identifier for the TSTInfo data structure
      buf.AddOid(TimestampInfoOid);

      // EncapsulatedContentInfo.eContent shall be an OCTET STRING containing the TSTInfo data structure
      buf.StartExplicit(Asn1Tag.Cons0);

      buf.MarkFixup();
      buf.AddTag(Asn1Tag.OctetString);

      int startPos = buf.Location;
      EncodeTimeStampTokenInfo(buf);

      using (var digester = MakeHashAlgorithm(m_SignerInfo.Digest.AlgorithmId)) {
        m_SignerInfo.Digest.HashedMessage = digester.ComputeHash(buf.GetBuffer(),
          startPos, buf.Location - startPos);
      }

      buf.PatchTagSize();

      buf.EndExplicit();
      buf.EndSequence();
    }

    void DecodeContentInfo(Asn1Block buf)
    {
      // EncapsulatedContentInfo shall conform to CMS syntax (IETF RFC 3852).
      var contentInfoSeq = new Asn1SequenceDecoder(buf);

      // EncapsulatedContentInfo.eContentType shall be the object identifier for the TSTInfo data structure
      var tstInfoId = buf.ReadOid();
      if (!tstInfoId.Equals(TimestampInfoOid)) {
        throw new TsaDataException(
          "Incorrect oid in EncapsulatedContentInfo: '{0}'. Expected '{1}'", tstInfoId, TimestampInfoOid);
      }

      // EncapsulatedContentInfo.eContent shall be an OCTET STRING containing the TSTInfo data structure.
      buf.SkipTag(Asn1Tag.Cons0);
      buf.SkipTag(Asn1Tag.OctetString);

      DecodeTimeStampTokenInfo(buf);
      contentInfoSeq.End();
    }

    void EncodeCertificates(Asn1Block buf)
    {
      buf.StartImplicit();

      buf.StartSequence();
      buf.AddData(SignerInfo.SigningCert.RawData);
      buf.EndSequence();

      buf.EndImplicit(Asn1Tag.Cons0);
    }

    void DecodeCertificates(Asn1Block buf)
    {
      if (buf.PeekTag() == Asn1Tag.Cons0) {
        var certificatesSeq = new Asn1SequenceDecoder(buf, Asn1Tag.Cons0);
        var encodedCert = buf.ReadWithTag(Asn1Tag.Sequence);
        SignerInfo.SigningCert = new X509Certificate2(encodedCert);
        certificatesSeq.End();
      }
    }

    void EncodeTimeStampTokenInfo(Asn1Block buf)
    {
      // Create a new TSTInfo that will become the content of the CMS SignedData.EncapsulatedContentInfo.eContent.
      buf.StartSequence();

      // TSTInfo.version shall be 1.
      buf.AddInteger(1);

      // TSTInfo.policy shall be the TSA policy, PolicyId (the baseline timestamp policy by default).
      buf.AddOid(m_PolicyId);

      // TSTInfo.messageImprint shall be identical to the messageImprint from TimeStampReq (See 9.3).
      m_Imprint.Encode(buf);

      // TSTInfo.serialNumber
      buf.AddInteger(m_SerialNumber);

      // TSTInfo.genTime
      buf.AddGeneralizedTime(m_Time);

      // TSTInfo.nonce shall be equal to the nonce provided in the TimeStampReq (See 9.3).
      if (m_Nonce != 0) {
        buf.AddInteger(m_Nonce);
      }

      // End of TSTInfo
      buf.EndSequence();
    }

    void DecodeTimeStampTokenInfo(Asn1Block buf)
    {
      // TSTInfo is the content of the CMS SignedData.EncapsulatedContentInfo.eContent.
      var tstInfoSeq = new Asn1SequenceDecoder(buf);

      var ver = buf.ReadInteger();

      // Other TSTInfo versions have different semantics.
      if (ver != 1) {
        throw new TsaDataException("Incorrect version in TSTInfo: '{0}'. Expected '1'", ver);
      }

      // TSTInfo.policy shall be a unique identifier referring to the baseline timestamp profile.
      m_PolicyId = buf.ReadOid();

      // TSTInfo.messageImprint shall be identical to the messageImprint from TimeStampReq (See 9.3).
      m_Imprint = new TsaMessageImprint();
      m_Imprint.Decode(buf);

      // TSTInfo.serialNumber shall be a positive integer assigned by the TSA to each
      // TimeStampToken itself that shall be unique for each TimeStampToken
      m_SerialNumber = buf.Read(Asn1Tag.Integer);

      // TSTInfo.genTime shall be in UTC, i.e. "Z" rather than "+0000" seconds
      m_Time = buf.ReadGeneralTime();

      // Skip accuracy and ordering fields.
      if (buf.PeekTag() == Asn1Tag.Sequence) buf.Get(Asn1Tag.Sequence, out _, out _);
      if (buf.PeekTag() == Asn1Tag.BOOLEAN) buf.Get(Asn1Tag.BOOLEAN, out _, out _);


      // TSTInfo.nonce shall be equal to the nonce provided in the TimeStampReq (See 9.3).
      if (buf.PeekTag() == Asn1Tag.Integer) {
        m_Nonce = buf.ReadInteger();
      }


      // End of SignedData.EncapsulatedContentInfo.eContent
      tstInfoSeq.End();
    }
  }
}
