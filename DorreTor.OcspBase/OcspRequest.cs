using System;
using System.Collections.Generic;
using System.Text;
using DorreTor.CertificatesBase;
using DorreTor.UtilAsn1Codec;

namespace DorreTor.OcspBase
{
	/// <summary>
	/// OCSP request.
	/// </summary>
	[Serializable]
    public class OcspRequest : IAsn1Serializable
    {
		#region Properties
		/// <summary>
		/// Gets the queried certificates.
		/// </summary>
		/// <value>
		/// The certs.
		/// </value>
		public List<CertID> Certs
		{
			get { return m_Certs; }
		}
		/// <summary>
		/// In the OCSP request, if there is a Nonce, return it here.
		/// </summary>
		/// <value>
		/// The OCSP nonce.
		/// </value>
		public byte[] OCSPNonce
		{
			get { return m_OcspNonce; }
		}
		#endregion


		#region Operations
		/// <summary>
		/// Clears this request.
		/// </summary>
		public void Clear()
		{
			Certs.Clear();
		}


		/// <summary>
		/// Decodes the specified buf.
		/// </summary>
		/// <param name="buf">The buf.</param>
		#region OcspRequest Implementation of IAsn1Serializable

		public void Decode(Asn1Block buf)
		{
			Clear();

			var endRequestDecoding=new Asn1SequenceDecoder(buf);
			DecodeTBSRequest(buf);
			// complete the ASN decoding
			endRequestDecoding.End();
		}

		public void Encode(Asn1Block buf)
		{
			buf.StartSequence();
			EncodeTBSRequest(buf);
			buf.EndSequence();
		}
		#endregion
		#endregion



		#region Implementation
		internal const string OidOCSPNonce="1.3.6.1.5.5.7.48.1.2";
		private byte[] m_OcspNonce;

		private void DecodeNonceExtension(Asn1Block buf)
		{
			byte[] extensions=buf.Read(Asn1Tag.Cons2);
			Asn1Block block=new Asn1Block(extensions, extensions.Length);
			var endOfExtensions=new Asn1SequenceDecoder(block);
			while (block.Location< endOfExtensions.EndLocation)
			{
				var oneExt=new Asn1SequenceDecoder(block);
				var oid=block.ReadOid();
				if (OidOCSPNonce==oid.ToString())
				{
					m_OcspNonce=block.ReadOctetString();
				}
				oneExt.End();
			}
			endOfExtensions.End();
		}

		private void DecodeTBSRequest(Asn1Block buf)
		{
			var endOfDecoding=new Asn1SequenceDecoder(buf);
			// skip the optional [0]
			Asn1Tag tag=buf.PeekTag();
			if (tag==Asn1Tag.Cons0)
			{
				buf.DecodeNext(out tag, out _, out _);
				tag=buf.PeekTag();
			}
			if (tag==Asn1Tag.Cons1)
			{
				buf.DecodeNext(out tag, out _, out _);
				tag=buf.PeekTag();
			}
			DecodeRequestList(buf);

			if (buf.Location<endOfDecoding.EndLocation)
			{
				DecodeNonceExtension(buf);
			}else
			{
				m_OcspNonce=null;
			}
			endOfDecoding.End();
		}

		private void EncodeTBSRequest(Asn1Block buf)
		{
			buf.StartSequence();
			EncodeRequestList(buf);
			buf.EndSequence();
		}

		private void DecodeRequestList(Asn1Block buf)
		{
			var endOfRequestList=new Asn1SequenceDecoder(buf);
			do
			{
				m_Certs.Add(new CertID());
				DecodeRequest(buf);
			} while (buf.Location<endOfRequestList.EndLocation);
			endOfRequestList.End();
		}

		private void EncodeRequestList(Asn1Block buf)
		{
			buf.StartSequence();
			foreach (CertID c in Certs)
			{
				EncodeRequest(buf, c);
			}
			buf.EndSequence();
		}

		private void DecodeCertID(Asn1Block buf)
		{
			CertID currentCertID=m_Certs[m_Certs.Count-1];
			currentCertID.Decode(buf);
		}

		private void DecodeRequest(Asn1Block buf)
		{
			var end=new Asn1SequenceDecoder(buf);
			DecodeCertID(buf);
			end.End();
		}

		private void EncodeRequest(Asn1Block buf, CertID cert)
		{
			buf.StartSequence();
			cert.Encode(buf);
			buf.EndSequence();
		}

		/// <summary>
		/// Converts the value of this instance to its equivalent string representation.
		/// </summary>
		/// <returns>
		/// A string that represents the value of this instance.
		/// </returns>
		public override string ToString()
		{
			var str=new StringBuilder(100);
			str.Append("OcspRequest for ").Append(Convert.ToString(Certs.Count)).Append(" certificates (");
			foreach (CertID c in Certs)
			{
				str.Append(c.SerialNumber).Append(",");
			}
			str.Append(")");
			return str.ToString();
		}
		#endregion


		#region Data
		private List<CertID> m_Certs=new List<CertID>();
		#endregion

	}
}
