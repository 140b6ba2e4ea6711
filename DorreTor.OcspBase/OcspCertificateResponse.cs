using System;
using DorreTor.CertificatesBase;
using DorreTor.UtilAsn1Codec;

namespace DorreTor.OcspBase
{
	/// <summary>
	/// A certificate and its revocation status.
	/// </summary>
	public class OcspCertificateResponse : IAsn1Serializable
	{
		private CertID m_Cert;
		private CertificateStatus m_RevocationStatus;
		private DateTime m_ThisUpdate;
		private DateTime m_NextUpdate;
		/// <summary>
		/// Gets or sets the archive cutoff date. 
		/// </summary>
		/// <remarks>
		/// <para>The server (treats the cert as valid, ever since the ArchiveCutoff date.</para>
		/// </remarks>
		public DateTime ArchiveCutoff
		{
			get { return m_ArchiveCutoff; }
			set { m_ArchiveCutoff=value; }
		}

		// m_NextUpdate must drop ticks,
		// because ASN.1 does not encode milliseconds
		/// <summary>
		/// The 'NextUpdate' field.
		/// </summary>
		/// <remarks>
		/// The OCSP responder promises to give the status of this cert again before NextUpdate.
		/// </remarks>
		public DateTime NextUpdate
		{
			get { return m_NextUpdate; }
			set { m_NextUpdate = value==DateTime.MaxValue ? value : value.AddTicks(-(value.Ticks%TimeSpan.TicksPerSecond)); }
		}

		/// <summary>
		/// The OCSP responder states '<c>status</c>'.
		/// </summary>
		/// <value>
		/// The cert.
		/// </value>
		public CertID Cert
		{
			get { return m_Cert; }
			set { m_Cert=value; }
		}

		/// <value>
		/// The revocation status.
		/// </value>
		public CertificateStatus RevocationStatus
		{
			get { return m_RevocationStatus; }
			set { m_RevocationStatus=value; }
		}

		/// <summary>
		/// The 'ThisUpdate' field.
		/// </summary>
		/// <remarks>
		/// Indicates the this response was valid ca. at this time.
		/// OCSP responders provide an <c>NextUpdate</c> time by which they will provide 
		/// new news to the client.
		/// </remarks>
		public DateTime ThisUpdate
		{
			get { return m_ThisUpdate; }
			set { m_ThisUpdate=value; }
		}
		private readonly TimeSpan ThisUpdateDefaultLag = TimeSpan.FromSeconds(30);

		private DateTime m_ArchiveCutoff = DateTime.MaxValue;

		/// <summary>
		/// Construct Ocsp certificate response.
		/// </summary>
		/// <param name="cert">The cert.</param>
		/// <param name="status">The status.</param>
		public OcspCertificateResponse(CertID cert, CertificateStatus status)
		{
			m_Cert=cert;
			m_RevocationStatus=status;
			m_ThisUpdate=DateTime.UtcNow.Subtract(ThisUpdateDefaultLag);
			m_NextUpdate=DateTime.MaxValue;
		}

		/// <summary>
		/// Construct Ocsp certificate response.
		/// </summary>
		public OcspCertificateResponse()
		{
			m_ThisUpdate=DateTime.UtcNow.Subtract(ThisUpdateDefaultLag);
			m_NextUpdate=DateTime.MaxValue;
		}

		#region OcspCertificateResponse Implementation of IAsn1Serializable
		public void Encode(Asn1Block buf)
		{
			buf.StartSequence();
			m_Cert.Encode(buf);
			m_RevocationStatus.Encode(buf);
			buf.AddGeneralizedTime(m_ThisUpdate);
			if (m_NextUpdate!=DateTime.MaxValue)
			{
				buf.StartExplicit(Asn1Tag.Cons0);
				buf.AddGeneralizedTime(m_NextUpdate);
				buf.EndExplicit();
			}
			if (m_ArchiveCutoff!=DateTime.MaxValue)
			{
				buf.StartExplicit(Asn1Tag.Cons1);
				buf.StartSequence();
				EncodeArchiveCutoff(buf);
				buf.EndSequence();
				buf.EndExplicit();
			}
			buf.EndSequence();
		}

		private void EncodeArchiveCutoff(Asn1Block buf)
		{
			buf.StartSequence();
			buf.AddOid(OidArchiveCutoff);
			buf.MarkFixup();
			buf.AddTag(Asn1Tag.OctetString);
			buf.AddGeneralizedTime(m_ArchiveCutoff);
			buf.PatchTagSize();
			buf.EndSequence();
		}


		public void Decode(Asn1Block buf)
		{
			var endOfDecoding = new Asn1SequenceDecoder(buf);
			m_Cert=new CertID();
			m_Cert.Decode(buf);

			m_RevocationStatus=new CertificateStatus();
			m_RevocationStatus.Decode(buf);

			m_ThisUpdate=buf.ReadGeneralTime();
			if (buf.Location!=endOfDecoding.EndLocation)
			{
				if (buf.PeekTag()==Asn1Tag.Cons0) // income as `[0] EXPLICIT' (see rfc)
				{
					buf.SkipTag();
					m_NextUpdate=buf.ReadGeneralTime();
				}
			}

			if (buf.Location!=endOfDecoding.EndLocation)
			{
				if (buf.PeekTag()==Asn1Tag.Cons1) // income as `[1] EXPLICIT SEQUENCE OF', (this stuff is not specified in rfc, in openca implementation this frag comes )
				{
					buf.SkipTag();
					DecodeExtensions(buf);
				}
			}
			endOfDecoding.End();
		}

		private static ObjectId OidArchiveCutoff=new ObjectId("1.3.6.1.5.5.7.48.1.6");
		private void DecodeExtensions(Asn1Block buf)
		{
			var endOfDecoding=new Asn1SequenceDecoder(buf);
			while (buf.Location<endOfDecoding.EndLocation)
			{
				var oneExt=new Asn1SequenceDecoder(buf);
				ObjectId oid=buf.ReadOid();
				if (oid.Equals(OidArchiveCutoff))
				{
					buf.SkipTag(Asn1Tag.OctetString);
					m_ArchiveCutoff=buf.ReadGeneralTime();
				}
				oneExt.End();
			}
			endOfDecoding.End();
		}
		#endregion

		#region Miscelanea
		public override string ToString()
		{
			return Cert.SerialNumber+":"+RevocationStatus;
		}
		#endregion
	}
}
