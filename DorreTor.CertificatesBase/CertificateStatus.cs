/*
 * Describes a certificate's revocation status together with a locally tracked validity, expiry and
 * effective dates, subject id and pending-operation flag. Only the status part is encoded or
 * decoded, as a context-tagged ASN.1 choice. Good and Unknown become an empty element whose tag is
 * 0x80 plus the status number, while Revoked becomes a sequence under the Cons1 tag holding the
 * revocation time and a reason. Decode reverses this, taking the status from the tag's low bits
 * and reading time and reason only for Revoked.
 */
using System;
using System.Linq;
using System.Text;
using DorreTor.UtilAsn1Codec;

namespace DorreTor.CertificatesBase
{
    public enum CertificateStatusType
    {
        Good = 0,
        Revoked = 1,
        Unknown = 2
    };

    public enum RevocationReason
    {
        Unspecified = 0,
        KeyCompromise = 1,
        CaCompromise = 2,
        AffiliationChanged = 3,
        Superseded = 4,
        CessationOfOperation = 5,
        CertificateHold = 6,
        RemoveFromCRL = 8
    }

    public enum CertificateValidity
    {
        Valid = 0,
        Invalid,
        Unknown
    }


    public class CertificateStatus : IAsn1Serializable
    {
        private CertificateValidity m_Validity;

        public CertificateValidity Validity 
        { 
            get { return m_Validity; }
            set { m_Validity = value; }
        }
        private CertificateStatusType m_Status;
        public CertificateStatusType Status
        {
            get { return m_Status; }
            set { m_Status = value; }
        }
        private RevocationReason m_Reason;
        public RevocationReason Reason
        {
            get { return m_Reason; }
            set { m_Reason = value; }
        }

        private DateTime m_RevocationTime;
        public DateTime RevocationTime
        {
            get { return m_RevocationTime; }
            set { m_RevocationTime = value; }
        }

        private bool m_Expired = false;
        public bool Expired
        {
            get { return m_Expired; }
        }

        public bool Revoked
        {
            get { return (m_Status == CertificateStatusType.Revoked); }
        }

        private bool m_Effective;
        public bool Effective
        {
            get { return m_Effective; }
        }

        private DateTime m_EffectiveDate;
        public DateTime EffectiveDate
        {
            get { return m_EffectiveDate; }
            set 
            { 
                m_EffectiveDate = value;
                // The date is compared with the clock only here, so Effective does not change
                // later as time passes; with the constructors' MinValue it comes out true.
                m_Effective = (DateTime.UtcNow > m_EffectiveDate);
            }
        }
        private DateTime m_ExpiryDate;

        public DateTime ExpiryDate
        {
            get { return m_ExpiryDate; }
            set 
            { 
                m_ExpiryDate = value;
                // Likewise fixed at assignment; the constructors' MaxValue makes Expired false.
                m_Expired = (DateTime.UtcNow > m_ExpiryDate);
            }
        }

        private int m_SubjectId;

        public int SubjectId
        {
            get { return m_SubjectId; }
            set { m_SubjectId = value; }
        }

        private bool m_PendingOperationExists;

        public bool PendingOperationExists
        {
            get { return m_PendingOperationExists; }
            set { m_PendingOperationExists = value; }
        }

         


        /// <summary>
        /// Each constructor goes through the date setters so Expired and Effective are computed,
        /// and sets Validity apart from Status.
        /// </summary>
        public CertificateStatus(CertificateStatusType status, RevocationReason reason, DateTime time)
        {
            m_Reason = reason;
            m_RevocationTime = time;
            m_Status = status;
            m_Validity = CertificateValidity.Unknown;
            ExpiryDate = DateTime.MaxValue;
            EffectiveDate = DateTime.MinValue;
        }

        public CertificateStatus(CertificateStatusType status)
        {
            m_Status = status;
            m_Validity = CertificateValidity.Unknown;
            ExpiryDate = DateTime.MaxValue;
            EffectiveDate = DateTime.MinValue;
        }


        public CertificateStatus()
        {
            m_Status = CertificateStatusType.Unknown;
            m_Validity = CertificateValidity.Unknown;
            ExpiryDate = DateTime.MaxValue;
            EffectiveDate = DateTime.MinValue;
        }

        public CertificateStatus(CertificateValidity validity)
        {
            m_Validity = validity;
            m_Status = CertificateStatusType.Unknown;
            ExpiryDate = DateTime.MaxValue;
            EffectiveDate = DateTime.MinValue;
        }



        public void Encode(Asn1Block buf)
        {
            switch (Status)
            {
                case CertificateStatusType.Good:
                case CertificateStatusType.Unknown:
                    // The status number goes in the low bits of a context-specific tag with no
                    // content, so Unknown (2) becomes tag 0x82 with an empty body.
                    buf.AddTaggedData((Asn1Tag)(0x80 | (int)Status), new byte[0], 0, 0);
                    break;
                case CertificateStatusType.Revoked:
                    // The sequence built by EncodeRevokedInfo is written under the Cons1 tag
                    // through StartImplicit and EndImplicit.
                    buf.StartImplicit();
                    EncodeRevokedInfo(buf);
                    buf.EndImplicit(Asn1Tag.Cons1);
                    break;
            }
        }

        private void EncodeRevokedInfo(Asn1Block buf)
        {
            buf.StartSequence();
            buf.AddGeneralizedTime(RevocationTime);
            buf.StartExplicit(Asn1Tag.Cons0);
            // The reason is one ENUMERATED byte inside an explicit Cons0 wrapper; every listed
            // reason fits in a byte.
            buf.AddTaggedData(Asn1Tag.Enumerated, new byte[]{(byte)Reason});
            buf.EndExplicit();
            buf.EndSequence();
        }

        public void Decode(Asn1Block buf)
        {
            Asn1Tag tag;
            int len, pos, end;
            buf.DecodeNext(out tag, out pos, out len);
            // Bit 0x80 marks a context-specific tag; any other tag is rejected as a status
            // encoding.
            if (((int)tag & 0x80) == 0)
            {
                throw new Asn1Exception("Invalid Certiicate status encoding");
            }
            // The location after DecodeNext is kept as the element's end, and the reader rewinds
            // to the content start at pos so the inner fields can be read.
            end = buf.Location;
            buf.Location = pos;
            // The low five bits hold the status number, so tag 0x80 maps to Good and 0x82 to
            // Unknown.
            m_Status = (CertificateStatusType)((int)tag & 0x1F);
            switch (Status)
            {
                case CertificateStatusType.Revoked:
                    RevocationTime = buf.ReadGeneralTime();
                    // The reason is optional: it is read only if bytes remain before end. It must
                    // sit under a Cons0 tag and be exactly one byte, or Asn1Exception is thrown;
                    // when absent, Reason keeps its previous value.
                    if (buf.Location < end)
                    {
                        if (buf.SkipTag() != Asn1Tag.Cons0)
                        {
                            throw new Asn1Exception("Invalid Certificate status encoding");
                        }
                        var val = buf.Read(Asn1Tag.Enumerated);
                        if (val.Length != 1)
                        {
                            throw new Asn1Exception("Invalid Certificate status encoding");
                        }
                        m_Reason = (RevocationReason)val[0];
                    }
                    break;
            }
        }

        public override string ToString()
        {
            var str = new StringBuilder("CertificateStatus: ");
            // Status is printed as its number; subject id, expiry and revocation details are
            // appended only when the id is nonzero, the certificate has expired or it is revoked.
            str.Append((int)m_Status);
            if (m_SubjectId != 0)
            {
                str.AppendFormat("; SubjectId: {0}", m_SubjectId);
            }
            if(Expired)
            {
                str.AppendFormat("; Expired: {0}", m_ExpiryDate);
            }
            if (Revoked)
            {
                str.AppendFormat("; Revocation Reason: {0}; Revocation Time: {1}", (int)m_Reason, m_RevocationTime);
            }
            return str.ToString();
        }

    }
}
