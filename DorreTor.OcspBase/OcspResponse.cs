using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using DorreTor.UtilAsn1Codec;

namespace DorreTor.OcspBase
{
	/// <summary>
	/// OCSP response status.
	/// </summary>
	public enum OcspResponseType
	{
		// Enumerated as defined by the rfc:
		// OCSPResponseStatus ::= ENUMERATED {
		//      successful            (0), roughly 200 http (if not protocol error)
		//      malformedRequest      (1), 400 http
		//      internalError         (2), 500 http
		//      tryLater              (3), 
		//      -- (4) is not used
		//      sigRequired           (5),
		//      unauthorized          (6)
		// }

		/// <summary>
		/// Request is valid. No exception will be generated.
		/// </summary>
		Good = 0,


		/// <summary>
		/// It signifies that the server was unable to parse the request.
		/// Probably because the URL contained data that was not in correct base64 encoding.
		/// </summary>
		MalformedRequest = 1,


		/// <summary>
		/// Something occurred on the server.
		/// </summary>
		InternalError = 2,


		/// <summary>
		/// The server was temporarily busy or down. 
		/// Client should try again after the time period specified in the Retry-After tag.
		/// </summary>
		TryLater = 3,


		/// <summary>
		/// The server refused to anwer because the requestor is not authorized.
		/// </summary>
		RequestUnauthorized = 6,
	}


	/// <summary>
	/// OCSP response.
	/// </summary>
    public class OcspResponse : IAsn1Serializable
    {
		#region Properties
		/// <summary>
		/// Gets or sets the status.
		/// </summary>
		/// <value>
		/// The status.
		/// </value>
		public OcspResponseType Status
		{
			get { return m_Status; }
			set { m_Status=value; }
		}


		/// <summary>
		/// Gets or sets the response time.
		/// </summary>
		/// <value>
		/// The response time.
		/// </value>
		/// <remarks>
		/// <para>The time to use as 'thisUpdate'.</para>
		/// </remarks>
		public DateTime ResponseTime
		{
			get { return m_ResponseTime; }
			// ResponseTime must drop ticks, because ASN.1 does not encode milliseconds
			set { m_ResponseTime=value.AddTicks(-(value.Ticks %TimeSpan.TicksPerSecond)); }
		}


		/// <summary>
		/// Gets the name of the responder.
		/// If the identifier ByName was used, this will return the name.
		/// </summary>
		/// <value>The responder's name.</value>
		/// <remarks>
		/// <para>Not necessary.</para>
		/// </remarks>
		public string ResponderName
		{
			get { return m_ResponderName; }
		}


		/// <summary>
		/// Gets or sets the responder's key hash.
		/// If identifier ByKeyHash was used, this will return a hash of the responder's public key.
		/// </summary>
		/// <value>The responder's key hash.</value>
		/// <remarks>
		/// <para>Not necessary.</para>
		/// </remarks>
		public byte[] ResponderKeyHash
		{
			get { return m_ResponderKeyHash; }
			set { m_ResponderKeyHash=value; }
		}


		/// <summary>
		/// Gets or sets the signature algorithm.
		/// </summary>
		/// <value>
		/// The signature algorithm.
		/// </value>
		/// <remarks>
		/// <para>Value know from CertificateUtils: RsaWithSha1, RsaWithSha256, RsaWithSha512, Sha256.</para>
		/// </remarks>
		public ObjectId SignatureAlgorithm
		{
			get { return m_SignatureAlgorithm; }
			set
			{
				if (value == null)
				{
					throw new OcspDataException("Signature algorithm cannot be null");
				}
				if (!value.Equals(ObjectId.RsaWithSha1) &&
				    !value.Equals(ObjectId.RsaWithSha256) &&
				    !value.Equals(ObjectId.RsaWithSha512) &&
				    !value.Equals(ObjectId.Sha256))
				{
					throw new OcspDataException("Invalid or unrecognized Ocsp response: unknown Algorithm Oid: {0}", value);
				}
				m_SignatureAlgorithm=value;
			}
		}


		/// <summary>
		/// Gets or sets the ocsp nonce.
		/// </summary>
		/// <value>
		/// The ocsp nonce.
		/// </value>
		public byte[] OcspNonce
		{
			get { return m_OcspNonce; }
			set { m_OcspNonce=value; }
		}


		/// <summary>
		/// Gets or sets the signing cert.
		/// </summary>
		/// <value>
		/// The signing cert.
		/// </value>
		public X509Certificate2 SigningCert
		{
			get { return m_SigningCert; }
			set
			{
				if (value!=m_SigningCert)
				{
					m_SavedHash=null;
				}
				m_SigningCert=value;
				if (m_SigningCert==null)
				{
					// skip it in the case of sending OCSP errors
				}
				else
				{
					m_SigningCertBytes=m_SigningCert.RawData;

					// cache it
					if (m_SavedHash!=null)
					{
						ResponderKeyHash=m_SavedHash;
					}
					else
					{
						using (SHA1Managed m=new SHA1Managed())
						{
							m_SavedHash=m.ComputeHash(m_SigningCert.GetPublicKey());
							ResponderKeyHash=m_SavedHash;
						}
					}
				}
			}
		}


		/// <summary>
		/// Gets the list of validated certificates to be included in the response.
		/// </summary>
		/// <value>
		/// The certs.
		/// </value>
		public System.Collections.Generic.List<OcspCertificateResponse> Certs
		{
			get { return m_Certs; }
		}
		#endregion

		#region Data
		System.Collections.Generic.List<OcspCertificateResponse> m_Certs=new System.Collections.Generic.List<OcspCertificateResponse>();
		private OcspResponseType m_Status;
		private X509Certificate2 m_SigningCert;
		private DateTime m_ResponseTime;
		private byte[] m_Signature;
		private ObjectId m_SignatureAlgorithm=ObjectId.RsaWithSha1;
		private byte[] m_ResponderKeyHash;
		private string m_ResponderName;
		private byte[] m_OcspNonce;
		private byte[] m_SigningCertBytes;
		#endregion


		#region c'tor et al.
		/// <summary>
		/// Construct OCSP response document.
		/// </summary>
		/// <param name="signingCert">The signing cert.</param>
		public OcspResponse(X509Certificate2 signingCert)
		{
			SigningCert=signingCert;
			ResponseTime=DateTime.UtcNow;
		}


		/// <summary>
		/// Construct OCSP response document.
		/// </summary>
		/// <param name="status">The status.</param>
		public OcspResponse(OcspResponseType status)
		{
			m_Status=status;
			ResponseTime=DateTime.UtcNow;
		}


		/// <summary>
		/// Construct OCSP response document.
		/// </summary>
		public OcspResponse()
		{
			ResponseTime=DateTime.UtcNow;
		}
		#endregion

		#region Implementation
		private void EncodeResponderID(Asn1Block buf)
		{
			buf.StartExplicit(Asn1Tag.Cons2);
			buf.AddOctetString(m_ResponderKeyHash);
			buf.EndExplicit();
		}

		private void DecodeResponderID(Asn1Block buf)
		{
			Asn1Tag tag;
			int length;
			int start;
			buf.DecodeNext(out tag, out start, out length);
			if (((byte)tag & 0xA0)!=0xA0)
			{
				throw new OcspDataException("Invalid Ocsp Reponse: responder ID expected");
			}
			buf.Location=start;
			if (((byte)tag & 0x1F)==2)
			{
				m_ResponderKeyHash=buf.ReadOctetString();
			}
			else
			{
				m_ResponderName=new X500DistinguishedName(buf.ReadWithTag(Asn1Tag.Sequence)).Name;
			}
			buf.Location=start+length;
		}

		private void EncodeResponseData(Asn1Block buf)
		{
			buf.StartSequence();

			EncodeResponderID(buf);

			// ResponseData ::= SEQUENCE {
			//		responderID ResponderID
			//		producedAt ProducedAt
			//		responses SEQUENCE OF SingleResponse}

			// GeneralizedTime(producedAt)
			buf.AddGeneralizedTime(ResponseTime);

			// responses= SEQUENCE OF SingleResponse
			buf.StartSequence();
			foreach (var c in Certs)
			{
				c.Encode(buf);
			}
			buf.EndSequence();

			EncodeOcspNonce(buf);

			buf.EndSequence();
		}

		private void EncodeOcspNonce(Asn1Block buf)
		{
			if (m_OcspNonce!=null)
			{
				buf.StartExplicit(Asn1Tag.Cons1);
				buf.StartSequence();
				buf.StartSequence();
				buf.AddOid(OidOCSPNonce);
				buf.MarkFixup();
				// OCSPNonce must be an octet string
				buf.AddOctetString(m_OcspNonce);
				buf.PatchTagSize();
				buf.EndSequence();
				buf.EndSequence();
				buf.EndExplicit();
			}
		}

		private void DecodeResponseData(Asn1Block buf)
		{
			var end=new Asn1SequenceDecoder(buf);
			// skip version if it is given
			if (buf.PeekTag()==Asn1Tag.Cons0)
			{
				buf.Skip();
			}
			DecodeResponderID(buf);

			// GeneralizedTime(producedAt)
			ResponseTime=buf.ReadGeneralTime();

			// responses= SEQUENCE OF SingleResponse
			var respSeqEnd=new Asn1SequenceDecoder(buf);
			while (buf.Location<respSeqEnd.EndLocation)
			{
				// the response
				OcspCertificateResponse cert=new OcspCertificateResponse();
				cert.Decode(buf);
				Certs.Add(cert);
			}
			respSeqEnd.End();

			end.End();
		}

		private void EncodeAlgorithmID(Asn1Block buf)
		{
			buf.StartSequence();
			SignatureAlgorithm.Encode(buf);
			buf.AddNull();
			buf.EndSequence();
		}

		private void DecodeAlgorithmID(Asn1Block buf)
		{
			var end=new Asn1SequenceDecoder(buf);
			SignatureAlgorithm=buf.ReadOid();
			if (buf.PeekTag()==Asn1Tag.Null)
			{
				// this is an optional 
				buf.Read(Asn1Tag.Null);
			}
			end.End();
		}

		private HashAlgorithm MakeHashAlgorithm()
		{
			if (SignatureAlgorithm.Equals(ObjectId.RsaWithSha1))
			{
				return new SHA1Managed();
			}
			if (SignatureAlgorithm.Equals(ObjectId.Sha256) || 
				SignatureAlgorithm.Equals(ObjectId.RsaWithSha256))
			{
				return SHA256.Create();
			}
			if (SignatureAlgorithm.Equals(ObjectId.RsaWithSha512))
			{
				return SHA512.Create();
			}
			throw  new OcspConfigurationException("Internal error: unrecognized algorithm OID {0}", SignatureAlgorithm);
		}

		private byte[] Sign(byte[] clearText)
		{
			if (!m_SigningCert.HasPrivateKey)
			{
				throw new OcspConfigurationException("Certificate does not have a private key");
			}
			AsymmetricAlgorithm key=m_SigningCert.PrivateKey;
			RSACryptoServiceProvider provider=key as RSACryptoServiceProvider;
			if (provider==null)
			{
				throw new OcspConfigurationException("Certificate does not contain RSA key");
			}

			using (HashAlgorithm hash=MakeHashAlgorithm())
			{
				return provider.SignData(clearText, hash);
			}
		}

		private void CheckSignature(Asn1Block buf, int startOfData, int endOfData)
		{
			if( null == m_SigningCert )
			{
				throw new OcspDataException("Invalid Ocsp response: no certificate to check its signature against");
			}

			AsymmetricAlgorithm key=m_SigningCert.PublicKey.Key;
			var dataToVerify =buf.GetBytes(startOfData, endOfData-startOfData);
			var orgProvider = (RSA)key;

			//fake up a provider that we can use to verify an arbitrary algorithm
			var orgParameters = orgProvider.ExportParameters(false);
			var provider=new RSACryptoServiceProvider();
			provider.ImportParameters(
				new RSAParameters
				{
					Exponent = orgParameters.Exponent,
					Modulus  = orgParameters.Modulus
				});

			if (provider==null)
			{
				throw new OcspConfigurationException("Certificate does not contain RSA key");
			}
			using (HashAlgorithm hash=MakeHashAlgorithm())
			{
				if (!provider.VerifyData(dataToVerify, hash, m_Signature))
				{
					throw new OcspDataException("Incorrect signature in response");
				}
			}
		}

		private void SignResponse(Asn1Block buf, int startOfData, int endOfData)
		{
			int dataLength=endOfData-startOfData;
			var area=buf.GetBytes(startOfData, dataLength);
			// sign the data as encoded now: a signature kept from before would not match it
			m_Signature=Sign(area);
			// and store it	
			buf.AddBitString(m_Signature, 0);
		}

		private void EncodeBasicOCSPResponse(Asn1Block buf)
		{
			buf.StartSequence();

			int currentLocation=buf.DataSize; // remember where will start the data
			EncodeResponseData(buf);
			var endLocation=buf.DataSize; // remember where signature must start
			EncodeAlgorithmID(buf);
			SignResponse(buf, currentLocation, endLocation);

			// include the cert
			if (m_SigningCertBytes!=null)
			{
				buf.StartExplicit(Asn1Tag.Cons0);
				buf.StartSequence();
				buf.AddData(m_SigningCertBytes);
				buf.EndSequence();
				buf.EndExplicit();
			}

			buf.EndSequence();
		}

		private byte[] m_SavedHash;

		private void DecodeBasicOCSPResponse(Asn1Block buf)
		{
			var end=new Asn1SequenceDecoder(buf);
			// decode the data to check signature later
			var signedDataStart=buf.Location;
			// skip response
			DecodeResponseData(buf);
			var signedDataEnd=buf.Location;

			DecodeAlgorithmID(buf);
			// now read the signature
			m_Signature=buf.ReadBitString(Asn1Block.BitStringReadBehavour.ReturnWholeBlock);

			// next should be a cert list (optional)
			if (buf.Location!=end.EndLocation)
			{
				if (buf.PeekTag()==Asn1Tag.Cons0)
				{
					// skip the explicit tag
					buf.SkipTag();
					var certList=new Asn1SequenceDecoder(buf);
					int certStart=buf.Location;
					buf.DecodeNext(out _, out _, out _);
					m_SigningCertBytes=buf.GetBytes(certStart, buf.Location-certStart);
					m_SigningCert=new X509Certificate2(m_SigningCertBytes);
					certList.End();
				}
			}
			byte[] tmp=m_Signature;

			// remove the first byte of the signature
			m_Signature=new byte[tmp.Length-1];
			Array.Copy(tmp, 1, m_Signature, 0, m_Signature.Length);
			try
			{
				// now check signature against the embedded or the given signing cert
				CheckSignature(buf, signedDataStart, signedDataEnd);
			}
			catch
			{
				m_Signature=tmp;
				CheckSignature(buf, signedDataStart, signedDataEnd);
			}
			end.End();
		}

		private static ObjectId OidOCSPNonce=new ObjectId("1.3.6.1.5.5.7.48.1.2");

		private void EncodePositiveResponse(Asn1Block buf)
		{
			buf.StartSequence();
			// the basic response
			buf.AddOid(ObjectId.OcspBasic);
			buf.MarkFixup();

			// OCTET STRING marker
			buf.AddTag(Asn1Tag.OctetString);
			EncodeBasicOCSPResponse(buf);
			buf.PatchTagSize();
			buf.EndSequence();
		}

		private void DecodePositiveResponse(Asn1Block buf)
		{
			var end=new Asn1SequenceDecoder(buf);
			ObjectId oid=buf.ReadOid();
			if (!oid.Equals(ObjectId.OcspBasic))
			{
				throw new OcspDataException("Invalid Ocsp response: id_pkix_ocsp_basic expected");
			}

			// the basic response
			buf.SkipTag(Asn1Tag.OctetString);
			DecodeBasicOCSPResponse(buf);
			end.End();
		}
		#endregion



		#region IAsn1Serializable Members
		/// <summary>
		/// Encodes the specified buf.
		/// </summary>
		/// <param name="buf">The buf.</param>
		#region OcspResponse Implementation of IAsn1Serializable

		public void Encode(Asn1Block buf)
		{
			buf.StartSequence();
			buf.AddTaggedData(Asn1Tag.Enumerated, new[] {(byte) Status});

			// optional positive response
			if (Status==OcspResponseType.Good)
			{
				buf.StartExplicit(Asn1Tag.Cons0);

				EncodePositiveResponse(buf);

				buf.EndExplicit();
			}
			buf.EndSequence();
		}

		/// <summary>
		/// Decodes the specified buf.
		/// </summary>
		/// <param name="buf">The buf.</param>
		public void Decode(Asn1Block buf)
		{
			var end=new Asn1SequenceDecoder(buf);
			// get the status
			// read the Enum that contains Status
			Status=(OcspResponseType)buf.Read(Asn1Tag.Enumerated)[0];

			// read the optional part
			if (Status==OcspResponseType.Good)
			{
				// read tags for the response
				buf.SkipTag(Asn1Tag.Cons0);

				DecodePositiveResponse(buf);
			}
			end.End();
		}
		#endregion
		#endregion


		#region Miscelanea
		/// <summary>
		/// Converts the value of this instance to its equivalent string representation.
		/// </summary>
		/// <returns>
		/// A string that represents the value of this instance.
		/// </returns>
		public override string ToString()
		{
			var result=new StringBuilder(100);
			result.Append("OcspResponse (").Append((int)Status).Append(")");
			if (Status==OcspResponseType.Good)
			{
				result.Append(" for ").Append(Certs.Count.ToString()).Append(" certificates: (");
				foreach (OcspCertificateResponse cert in Certs)
				{
					result.Append(cert.ToString()).Append("; ");
				}
				result.Append(")");
			}
			return result.ToString();
		}
		#endregion
    }
}
