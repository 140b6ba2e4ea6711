using System;
using System.Configuration;
using System.Net;
using System.IO;
using DorreTor.UtilAsn1Codec;
using DorreTor.OcspBase;
using DorreTor.CertificatesBase;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using LogManager;

namespace DorreTor.Ocsp.Client
{
	/// <summary>
	/// A simple OCSP client implementation.
	/// </summary>
	/// <remarks>
	/// The client can query an OCSP server for a response. You can use the <see cref="OcspClient"/> class to query for a single certificate or you can use <see cref="QueryOcspServer(DorreTor.OcspBase.OcspRequest)"/>
	/// for full control of the request.
	/// <para>
	/// The client can also verify the OCSP response by using the <see cref="Verify"/> property. If the <see cref="Verify"/> property is <code>true</code> then
	/// the client will verify that the OCSP response is signed by the OCSP signing CA, and that the OCSP Signing CA certificate can be chained 
	/// against a trusted CA certificate. 
	///</para>
	/// </remarks>
	public class OcspClient: IOcspClient
	{
		private Uri m_Server;
		bool m_Verify = true;
		X509Certificate2 m_ClientCert;

		/// <summary>
		/// Should the client verify the OCSP response
		/// </summary>
		public bool Verify { get => m_Verify; set => m_Verify = value; }
		/// <summary>
		/// The OCSP server address
		/// </summary>
		public Uri Server { set { m_Server = value; } }
		/// <summary>
		/// The client certificate used for HTTP authentication
		/// </summary>
		public X509Certificate2 ClientCert { set { m_ClientCert = value; } }

		/// <summary>
		/// Creates a new instance of the <see cref="OcspClient"/>.
		/// </summary>
		/// <param name="server">OCSP server URL.</param>
		/// <remarks>To support multihoming, the OCSP server address given by a certificate must not be used. 
		/// Instead the system administrator must configure the OCSP server address for each trust domain.
		/// </remarks>
		public OcspClient(Uri server)
		{
			m_Server = server;
		}

		/// <summary>
		/// Creates a new instance of the <see cref="OcspClient"/>.
		/// </summary>
		/// <remarks>The server address is the application setting <c>OCSPServer</c>; without it, set <see cref="Server"/>.</remarks>
		public OcspClient()
        {
			string serverUrl = ConfigurationManager.AppSettings["OCSPServer"];
			if(serverUrl!=null)
				m_Server = new Uri(serverUrl);
		}

		/// <summary>
		/// Query the OCSP server for a list of certificates
		/// </summary>
		/// <param name="certificates">Certificate LIst</param>
		/// <returns>An array of responses corresponding to the input certificates</returns>
		public OcspCertificateResponse[] QueryOcspServer(CertID[] certificates) {
			OcspRequest ocspReq = new OcspRequest();
			ocspReq.Certs.AddRange(certificates);
			OcspResponse resp = QueryOcspServer(ocspReq);
			/* Check the response - it should be a successful full response with the same
			 * number of certificate responses as queried. */
			if (resp.Status != OcspResponseType.Good)
			{
				LoggerFormat.StoreLogs(string.Format("Server returned error: {0}", resp.Status), LogLevel.ERROR);
				throw new OcspNegativeResponseException(resp.Status, "Server returned error: {0}", resp.Status);
			}
			if (resp.Certs.Count != certificates.Length) {
				LoggerFormat.StoreLogs("Server returned an invalid response: wrong number of certificate responses", LogLevel.ERROR);
				throw new OcspDataException("Server returned an invalid response: wrong number of certificate responses");
			}
			return resp.Certs.ToArray();
		}

		/// <summary>
		/// Query the OCSP server for a single certificate status. 
		/// </summary>
		/// <param name="certificate">Certificate</param>
		/// <returns> OCSP response</returns>
		public OcspCertificateResponse QueryOcspServer(CertID certificate) {
			return QueryOcspServer(new CertID[] { certificate })[0];
		}

		/// <summary>
		/// Query the OCSP server using the specified request.
		/// </summary>
		/// <remarks>
		/// If this client should verify the OCSP response then the client will also
		/// throw an exception if the OCSP response is not signed by a trusted OCSP
		/// signing CA. Note that the returned response object will contain the
		/// signing CA certificate.
		/// </remarks>
		/// <param name="ocspReq">OCSP request</param>
		/// <returns>OCSP response object</returns>
		public OcspResponse QueryOcspServer(OcspRequest ocspReq) {

			OcspResponse ocspBean = new OcspResponse();

			/* Encode the query */
			Asn1Block block = new Asn1Block();
			ocspReq.Encode(block);

			/* Make the query */
			byte[] bytes = QueryOcspServer(block.GetBuffer(), block.DataSize);

			/* Decode the query */
			Asn1Block respdata = new Asn1Block(bytes, bytes.Length);
			ocspBean.Decode(respdata);

			/* If successful, we may need to check if it's a trusted responder */
			if (ocspBean.Status == OcspResponseType.Good) {
				/* Get the CA certificate - we must have this. */
				X509Certificate2 signingCert = ocspBean.SigningCert;
				if (signingCert == null) {
					LoggerFormat.StoreLogs("OCSP response does not contain the signing CA certificate", LogLevel.ERROR);
					throw new OcspDataException("OCSP response does not contain the signing CA certificate");
				}
				if (Verify && !signingCert.Verify()) {
					LoggerFormat.StoreLogs("Signing CA certificate could not be verified", LogLevel.ERROR);
					throw new OcspDataException("Signing CA certificate could not be verified");
				}
			}
			return ocspBean;
		}

		/// <summary>
		/// Query the OCSP server with the specified OCSP request data.
		/// </summary>
		/// <param name="requestBytes">OCSP request data</param>
		/// <param name="count">OCSP request size</param>
		/// <returns>OCSP response data</returns>
		public byte[] QueryOcspServer(byte[] requestBytes, int count) {
			HttpWebRequest httpReq = WebRequest.Create(m_Server) as HttpWebRequest;
			if (httpReq == null) {
				LoggerFormat.StoreLogs(string.Format("Bad server address: {0}", m_Server), LogLevel.ERROR);
				throw new OcspConfigurationException("Bad server address: {0}", m_Server);
			}
			httpReq.Credentials = null;
			IWebProxy proxyObj = WebRequest.DefaultWebProxy;
			if (proxyObj == null || proxyObj.IsBypassed(m_Server))
				httpReq.Proxy = null;
			else {
				Uri proxyUri = proxyObj.GetProxy(m_Server);
				WebProxy proxy = new WebProxy(proxyUri);
				proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
				httpReq.Proxy = proxy;
			}
			httpReq.Method = "POST";
			httpReq.ContentType = "application/ocsp-request";

			/* Optional (some servers require HTTP authentication) */
			if(m_ClientCert != null)
				httpReq.ClientCertificates.Add(m_ClientCert);

			/* Write the request with a stream */
			Stream reqStream = httpReq.GetRequestStream();
			reqStream.Write(requestBytes, 0, count);
			reqStream.Close();

			/* Read the response */
			using (WebResponse httpResp = httpReq.GetResponse()) {
				int responseSize = (int)httpResp.ContentLength;
				byte[] responseBytes = new byte[Math.Max(responseSize, 0)];
				if (httpResp.ContentType != "application/ocsp-response") {
					LoggerFormat.StoreLogs("Incorrect response type from backend - OCSP", LogLevel.ERROR);
					throw new OcspNetworkException("Incorrect response type from backend");
				}
				Stream respStream = httpResp.GetResponseStream();
				if (responseSize < 0) {
					/* No length given (chunked): the response runs to the end of the stream */
					MemoryStream allBytes = new MemoryStream();
					respStream.CopyTo(allBytes);
					return allBytes.ToArray();
				}
				int totalRead = 0;
				int bytesRead;
				while (totalRead < responseSize && (bytesRead = respStream.Read(responseBytes, totalRead, responseSize - totalRead)) > 0)
					totalRead += bytesRead;
				if (responseSize != totalRead) {
					LoggerFormat.StoreLogs("Incorrect response size from backend - OCSP", LogLevel.ERROR);
					throw new OcspNetworkException("Incorrect response size from backend");
				}
				return responseBytes;
			}
		}
	}
}
