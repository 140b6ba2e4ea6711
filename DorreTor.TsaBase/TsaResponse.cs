/*
 * Encodes and decodes a time-stamp response: a status sequence, followed by a ContentInfo that
 * wraps the signed data, but only when the status is Granted or GrantedWithMods. Success controls
 * both directions, so the response type must be set or decoded before the token is written or
 * read. Status strings and failure bits are written and read only for the other statuses.
 */
using System.Collections.Generic;
using System.Text;
using LogManager;
using DorreTor.UtilAsn1Codec;
using static DorreTor.TsaBase.TsaBaseUtil;

namespace DorreTor.TsaBase
{
  public class TsaResponse : IAsn1Serializable
  {
    TsaResponseType m_ResponseType;
    TsaFailureType m_FailureType;
    /// <summary>
    /// DecodeStatus appends to this list without clearing it, so strings from an earlier Decode
    /// call remain.
    /// </summary>
    readonly List<string> m_StatusStrings = new List<string>();
    readonly TsaSignedData m_SignedData = new TsaSignedData();

    public TsaSignedData SignedData => m_SignedData;

    public List<string> StatusStrings => m_StatusStrings;

    public TsaFailureType FailureType {
      get { return m_FailureType; }
      set { m_FailureType = value; }
    }

    public TsaResponseType ResponseType {
      get { return m_ResponseType; }
      set { m_ResponseType = value; }
    }

    public bool Success => m_ResponseType == TsaResponseType.Granted
                           || m_ResponseType == TsaResponseType.GrantedWithMods;

    #region Constructors

    public TsaResponse()
    {
    }

    public TsaResponse(TsaResponseType t)
    {
      m_ResponseType = t;
    }

    public TsaResponse(TsaFailureType failureType)
    {
      m_ResponseType = TsaResponseType.Rejection;
      m_FailureType = failureType;
    }

    #endregion

    #region IAsn1Serializable Members

    public void Encode(Asn1Block buf)
    {
      buf.StartSequence();
      EncodeStatus(buf);
      if (Success) {
        EncodeTimeStampToken(buf);
      }
      buf.EndSequence();
    }

    void EncodeSignedData(Asn1Block buf)
    {
      m_SignedData.Encode(buf);
    }

    void DecodeSignedData(Asn1Block buf)
    {
      m_SignedData.Decode(buf);
    }

    void EncodeTimeStampToken(Asn1Block buf)
    {
      buf.StartSequence();
      buf.AddOid(SignedDataOid);
      // The signed data goes inside an explicit context-specific [0] tag, which
      // DecodeTimeStampToken skips with SkipTag(Cons0).
      buf.StartExplicit(Asn1Tag.Cons0);
      EncodeSignedData(buf);
      buf.EndExplicit();
      buf.EndSequence();
    }

    void EncodeStatus(Asn1Block buf)
    {
      buf.StartSequence();
      buf.AddInteger((int) m_ResponseType);
      if (!Success) {
        if (m_StatusStrings.Count != 0) {
          buf.StartSequence();
          foreach (string s in m_StatusStrings) {
            buf.AddTaggedData(Asn1Tag.Utf8String, s);
          }
          buf.EndSequence();
        }
        // This is written for every unsuccessful status, even when no failure type was set, so a
        // rejection always carries a bit string.
        buf.AddBitString((int) m_FailureType, 25);
      }
      buf.EndSequence();
    }

    public void Decode(Asn1Block buf)
    {
      var seq = new Asn1SequenceDecoder(buf);
      DecodeStatus(buf);
      if (Success) {
        DecodeTimeStampToken(buf);
      }

      seq.End();
    }

    void DecodeStatus(Asn1Block buf)
    {
      var seq = new Asn1SequenceDecoder(buf);
      m_ResponseType = (TsaResponseType) buf.ReadInteger();
      if (!Success) {
        // The status-string sequence is optional and is recognised by its tag. Strings are read
        // until the position reaches that sequence's end location.
        if (buf.PeekTag() == Asn1Tag.Sequence) {
          var statusStringSeq = new Asn1SequenceDecoder(buf);

          do {
            m_StatusStrings.Add(buf.ReadAsString(Asn1Tag.Utf8String));
          } while (buf.Location < statusStringSeq.EndLocation);

          statusStringSeq.End();
        }

        // The failure bits are optional on input. If no data remains in the status sequence,
        // m_FailureType keeps its earlier value.
        if (buf.Location < seq.EndLocation) {
          m_FailureType = (TsaFailureType) buf.ReadBitString();
        }
      }

      seq.End();
    }

    void DecodeTimeStampToken(Asn1Block buf)
    {
      var timeStampSeq = new Asn1SequenceDecoder(buf);
      var contentType = buf.ReadOid();
      // A content type other than signed data is logged and rejected with TsaDataException before
      // any signed data is parsed.
      if (!contentType.Equals(SignedDataOid)) {
        LoggerFormat.StoreLogs($"Incorrect oid in time stamp token: '{contentType}'. Expected id-signedData ({SignedDataOid})", LogLevel.ERROR);
        throw new TsaDataException("Incorrect oid in time stamp token: '{0}'. Expected id-signedData ({1})",
          contentType, SignedDataOid);
      }

      // Skips the explicit [0] wrapper that EncodeTimeStampToken writes, so DecodeSignedData
      // starts at the SignedData sequence.
      buf.SkipTag(Asn1Tag.Cons0);
      DecodeSignedData(buf);
      timeStampSeq.End();
    }

    #endregion

    public override string ToString()
    {
      var rv = new StringBuilder("Tsa Response ()");
      rv.Append(m_ResponseType);
      if (Success) {
        rv.Append("\r\nTimestamp serial number: ").Append(
          Asn1Util.BytesToString(m_SignedData.SerialNumber, false));
        rv.Append("\r\nTimestamp : ").Append(m_SignedData.Time);
        // This dereferences SigningCert, so printing a granted response needs a signing
        // certificate on the signer info.
        rv.Append("\r\nSigned by: ").Append(m_SignedData.SignerInfo.SigningCert.Subject);
      }
      else {
        rv.Append("Failure type: ").Append(m_FailureType);
      }

      rv.Append("\r\n");
      return rv.ToString();
    }
  }
}
