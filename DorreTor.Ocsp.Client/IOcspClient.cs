using DorreTor.OcspBase;
using DorreTor.CertificatesBase;
using System;
using System.Security.Cryptography.X509Certificates;

namespace DorreTor.Ocsp.Client
{
    public interface IOcspClient
    {
		/// <summary>
		/// Write-only, like ClientCert, so callers can set it but cannot read it back through this
		/// interface.
		/// </summary>
		Uri Server { set; }

		X509Certificate2 ClientCert { set; }

		/// <summary>
		/// When true, the OcspRequest overload throws for responses not signed by a trusted OCSP
		/// signing CA.
		/// </summary>
		bool Verify { get; set; }

		/// <summary>
		/// Overload that works on encoded request and response bytes instead of parsed objects.
		/// </summary>
		byte[] QueryOcspServer(byte[] ocspRequestBytes, int size);

		/// <summary>
		/// Query the OCSP server using the specified request.
		/// </summary>
		/// <remarks>
		/// If the client should verify the OCSP response then the client will also
		/// throw an exception if the OCSP response is not signed by a trusted OCSP
		/// signing CA. Note that the returned response object will contain the
		/// signing CA certificate.
		/// </remarks>
		/// <param name="ocspReq">OCSP request</param>
		/// <returns>OCSP response object</returns>
		OcspResponse QueryOcspServer(OcspRequest ocspReq);

		/// <summary>
		/// Query the OCSP server for a list of certificates
		/// </summary>
		/// <param name="certificates">Certificate LIst</param>
		/// <returns>An array of responses corresponding to the input certificates</returns>
		OcspCertificateResponse[] QueryOcspServer(CertID[] certificates);

		/// <summary>
		/// Query the OCSP server for a single certificate status. 
		/// </summary>
		/// <param name="certificate">Certificate</param>
		/// <returns> OCSP response</returns>
		OcspCertificateResponse QueryOcspServer(CertID certificate);
	}
}
