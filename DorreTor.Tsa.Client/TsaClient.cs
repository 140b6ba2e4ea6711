/*
 * Sends time-stamp requests to a TSA server over HTTP POST and decodes the replies. Each query
 * method follows the same path: the TsaRequest encodes itself into an Asn1Block, those bytes are
 * posted as application/timestamp-query, the reply body is collected into a growing byte array,
 * and an Asn1Block over that array is decoded into a new TsaResponse. The methods share only the
 * server Uri and optional client certificate fields, which a constructor or the write-only
 * properties must set before a query. They differ in HTTP stack, proxy handling, logging and how
 * strictly the reply is checked.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Linq;
using DorreTor.TsaBase;
using DorreTor.UtilAsn1Codec;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using LogManager;
using System.Net.Http.Headers;

namespace DorreTor.Tsa.Client
{
	/// <summary>
	/// Exposes one query operation plus write-only settings for the target server and an optional
	/// TLS client certificate.
	/// </summary>
	public interface ITsaClient
	{
		Uri Server { set; }
		X509Certificate2 ClientCert { set; }
		TsaResponse QueryTsaServer(TsaRequest tsaReq);
	}
	
	public  class TsaClient : ITsaClient
	{
		/// <summary>
		/// Target of every query; if it is still null, WebRequest.Create and HttpClient requests
		/// fail when a query runs.
		/// </summary>
		private Uri m_Server;
		private X509Certificate2 m_ClientCert;
		public Uri Server { set { m_Server = value; } }
		public X509Certificate2 ClientCert { set { m_ClientCert = value; } }

		public TsaClient(Uri server)
		{
			m_Server = server;
		}

		/// <summary>
		/// Builds a Uri only from a non-empty string, so otherwise m_Server stays null and Server
		/// must be assigned before querying.
		/// </summary>
		public TsaClient()
		{
			string serverURL = "";

			if (!string.IsNullOrEmpty(serverURL))
				m_Server = new Uri(serverURL);
		}
		/// <summary>
		/// Returns a copy of packet with trailing zero bytes cut off, for example {5,7,0,0} gives
		/// {5,7}.
		/// </summary>
		private byte[] removezeros(byte[] packet)
		{
			int i = packet.Length -1;
			while (packet[i] == 0)
				--i;
			byte[] temp = new byte[i + 1];
			Array.Copy(packet, temp, i + 1);
			return temp;
		}

		/// <summary>
		/// Sends the provided request to the TSA server.
		/// Returns a "TsaResponse" instance.
		/// </summary>
		public TsaResponse QueryTsaServer(TsaRequest tsaReq)
		{
			TsaResponse result = new TsaResponse();

			Asn1Block reqBlock = new Asn1Block();
			tsaReq.Encode(reqBlock);
			byte[] requestBytes = reqBlock.GetBuffer();


			// The cast yields null for non-HTTP schemes, such as a file Uri that creates a
			// FileWebRequest, and that case is reported as a configuration error.
			HttpWebRequest webRequest = WebRequest.Create(m_Server) as HttpWebRequest;
			if (webRequest == null)
			{
				throw new TsaConfigurationException("Bad server address: {0}", m_Server);
			}

			// No credentials go to the TSA server itself; only the proxy set below gets the
			// current user's default network credentials.
			webRequest.Credentials = null;
			IWebProxy webProxy = WebRequest.DefaultWebProxy;

			// Uses the system default proxy unless it bypasses this server, re-wrapping its
			// address so the default credentials can be attached; otherwise the request goes
			// direct.
			if (webProxy != null && !webProxy.IsBypassed(m_Server))
			{
                Uri webProxyUri = webProxy.GetProxy(m_Server);
				WebProxy p = new WebProxy(webProxyUri);
				p.Credentials = CredentialCache.DefaultNetworkCredentials;
				webRequest.Proxy = p;
			}
			else
			{
				webRequest.Proxy = null;
			}
            
			webRequest.Method = "POST";
			webRequest.ContentType = "application/timestamp-query";

			if (m_ClientCert != null)
			{
				webRequest.ClientCertificates.Add(m_ClientCert);
			}

			Stream s = webRequest.GetRequestStream();
			// Sends DataSize bytes of the block's buffer, whereas the other two methods send the
			// whole array GetBuffer returns.
			s.Write(requestBytes, 0, reqBlock.DataSize);
			s.Close();

			using (WebResponse response = webRequest.GetResponse())
			{
				// The comparison is exact, so a reply type carrying parameters, for example a
				// charset suffix, is rejected too.
				if (response.ContentType != "application/timestamp-reply")
				{
					throw new TsaNetworkException(
						"Incorrect response type from backend: " + response.ContentType);
				}

				Stream responseStream = response.GetResponseStream();

				// Starts at 5120 bytes and doubles when a 1024-byte chunk would overflow; one
				// doubling always suffices because a chunk is never larger than the buffer.
				// Example: after five full reads resbufsize is 5120, a sixth read of 300 bytes
				// gives 5420 > 5120, so the buffer grows to 10240 and the 300 bytes land at offset
				// 5120.
				byte[] resbuf = new byte[1024 * 5];
				int resbufsize = 0;
				byte[] buf = new byte[1024];
				int cnt;

				while ((cnt = responseStream.Read(buf, 0, 1024)) > 0)
				{
					if (resbufsize + cnt > resbuf.Length)
					{
						byte[] tb = resbuf;
						resbuf = new byte[resbuf.Length * 2];
						Array.Copy(tb, resbuf, resbufsize);
					}
					Array.Copy(buf, 0, resbuf, resbufsize, cnt);
					resbufsize += cnt;
				}

				// Requires a declared Content-Length equal to the bytes read; a reply without that
				// header reports -1 and is rejected.
				if (resbufsize != response.ContentLength)
				{
					throw new TsaNetworkException("Incorrect response length from backend:"
						+resbufsize + "instead of "+response.ContentLength);
				}

				// Only ASN.1 decoding failures are wrapped, into TsaDataException with the message
				// and a dump of the response buffer; other exceptions pass through unchanged.
				try
				{
					Asn1Block ib = new Asn1Block(resbuf, resbufsize);
					result.Decode(ib);
				}
				catch (Asn1Exception e)
				{
					throw new TsaDataException(e, "Response from server could not be parsed.\r\n"
						+"Inner exception: " + e.Message + "\r\n"
						+"Response bytes: \r\n" + Asn1Util.BytesToString(resbuf));
				}
			}

		

			return result;
		}

		/// <summary>
		/// Does the same request with HttpClient instead of HttpWebRequest, logging progress and
		/// errors, and without any explicit proxy settings.
		/// </summary>
		public TsaResponse GetTsaResponse(TsaRequest tsaRequest)
		{
			TsaResponse tsaResponse = new TsaResponse();
			Asn1Block reqBlock = new Asn1Block();
			// The algorithm id is logged before and after Encode so both values appear in the log.
			LoggerFormat.StoreLogs($"tsaMessageImprint.AlgorithmId 3: {tsaRequest.Imprint.AlgorithmId}", LogLevel.INFO);
			tsaRequest.Encode(reqBlock);
			LoggerFormat.StoreLogs($"tsaMessageImprint.AlgorithmId 4: {tsaRequest.Imprint.AlgorithmId}", LogLevel.INFO);
            byte[] requestBytes = reqBlock.GetBuffer();
            // The handler carries the optional client certificate into the HttpClient built on it.
            using (WebRequestHandler webRequestHandler = new WebRequestHandler())
            {
                if (m_ClientCert != null)
                    webRequestHandler.ClientCertificates.Add(m_ClientCert);
            

            using (HttpClient httpClient = new HttpClient(webRequestHandler))
            {
                httpClient.BaseAddress = m_Server;
                // 300000 ms is a five-minute limit on the whole request.
                httpClient.Timeout = TimeSpan.FromMilliseconds(300000);
                using (var buffer = new ByteArrayContent(requestBytes))
                {
                    buffer.Headers.ContentLength = requestBytes.Length;
                    buffer.Headers.ContentType = new MediaTypeHeaderValue("application/timestamp-query");
                        
                    // Result blocks the calling thread until the POST completes; the empty
                    // relative path posts to BaseAddress itself.
                    using (HttpResponseMessage response = httpClient.PostAsync("",buffer).Result)
                    {
                        LoggerFormat.StoreLogs("=== TSA request is posted. ===", LogLevel.INFO);
                        // Rejects the reply only when a Content-Type value is found in
                        // response.Headers and its first value differs; if none is found the check
                        // passes.
                        if (response.Headers.TryGetValues("Content-Type", out var contentTypeValues)
                            && contentTypeValues.First() != "application/timestamp-reply")
                        {
                            LoggerFormat.StoreLogs($"Incorrect response type from backend: {contentTypeValues}", LogLevel.ERROR);

                            throw new TsaNetworkException($"Incorrect response type from backend: {contentTypeValues}");
                        }

                        Stream responseStream = response.Content.ReadAsStreamAsync().Result;

                        byte[] resbuf = new byte[1024 * 5];
                        int resbufsize = 0;
                        byte[] buf = new byte[1024];
                        int cnt;

                        while ((cnt = responseStream.Read(buf, 0, 1024)) > 0)
                        {
                            if (resbufsize + cnt > resbuf.Length)
                            {
                                byte[] tb = resbuf;
                                resbuf = new byte[resbuf.Length * 2];
                                Array.Copy(tb, resbuf, resbufsize);
                            }
                            Array.Copy(buf, 0, resbuf, resbufsize, cnt);
                            resbufsize += cnt;
                        }

                        // Compares the bytes read with the length the content stream reports.
                        if (resbufsize != responseStream.Length) 
                        {
                            LoggerFormat.StoreLogs($"Incorrect response length from backend:{resbufsize}instead of {responseStream.Length}", LogLevel.ERROR);
                            throw new TsaNetworkException($"Incorrect response length from backend:{resbufsize}instead of {responseStream.Length}");
                        }
                        try
                        {
                            Asn1Block ib = new Asn1Block(resbuf, resbufsize);
                            tsaResponse.Decode(ib);
                        }
                        catch (Asn1Exception e)
                        {
                            // Logs the parse failure before throwing the same information as
                            // TsaDataException.
                            LoggerFormat.StoreLogs(@"Response from server could not be parsed.\r\n"
                                                   + "Inner exception: \" + " + e.Message + " + \"\\r\\n"
                                                   + "Response bytes: \\r\\n\" + " + Asn1Util.BytesToString(resbuf), LogLevel.ERROR);
                            throw new TsaDataException(e, "Response from server could not be parsed.\r\n"
                                                          + "Inner exception: " + e.Message + "\r\n"
                                                          + "Response bytes: \r\n" + Asn1Util.BytesToString(resbuf));
                        }
			
                        LoggerFormat.StoreLogs($"=== TSA response is decoded and returned. ===", LogLevel.INFO);
                    }
                }
            }
            return tsaResponse;
        }
        }

		/// <summary>
		/// Posts with a five-minute timeout and explicit Content-Length, but sets no proxy or
		/// client certificate, checks neither reply type nor length, and lets decoding exceptions
		/// propagate as they are.
		/// </summary>
		public TsaResponse QueryTsaServerSHA2(TsaRequest tsaRequest)
		{
			TsaResponse tsaResponse = new TsaResponse();

			Asn1Block reqBlock = new Asn1Block();


            tsaRequest.Encode(reqBlock);
			byte[] requestBytes = reqBlock.GetBuffer();

            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(m_Server);

            webRequest.Method = "POST";
            webRequest.ContentType = "application/timestamp-query";
            webRequest.ContentLength = requestBytes.Length;
            webRequest.Timeout = 300000;//timeout 5 min.


            Stream s = webRequest.GetRequestStream();
            s.Write(requestBytes, 0, requestBytes.Length);
            s.Close();

            HttpWebResponse response = (HttpWebResponse)webRequest.GetResponse();

            Stream responseStream = response.GetResponseStream();

            byte[] resbuf = new byte[1024 * 5];
            int resbufsize = 0;
            byte[] buf = new byte[1024];
            int cnt;

            while ((cnt = responseStream.Read(buf, 0, 1024)) > 0)
            {
                if (resbufsize + cnt > resbuf.Length)
                {
                    byte[] tb = resbuf;
                    resbuf = new byte[resbuf.Length * 2];
                    Array.Copy(tb, resbuf, resbufsize);
                }
                Array.Copy(buf, 0, resbuf, resbufsize, cnt);
                resbufsize += cnt;
            }
            // Closes the body stream once it is fully read; the buffered bytes are then decoded.
            responseStream.Close();
            Asn1Block asn1B = new Asn1Block(resbuf, resbufsize);
            tsaResponse.Decode(asn1B);



            return tsaResponse;
        }




    }


}
