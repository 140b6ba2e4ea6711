using System;
using System.Security.Cryptography.X509Certificates;
using DorreTor.TsaBase;
using iTextSharp.text.pdf;
using TsaClient = DorreTor.Tsa.Client.TsaClient;

namespace PAdesLTVCustom.TSAClients
{
    /// <summary>
    /// iText's time-stamp client on DorreTor's: asks the time-stamp server, with the
    /// authentication certificate as client certificate, to stamp an imprint.
    /// </summary>
    public class EimzaTsaClient : ITsaClient
    {
        private const int TOKENSIZEESTIMATE = 4096;
        private readonly TsaClient tsaClient;

        public EimzaTsaClient(string url, X509Certificate2 authCertificate)
        {
            tsaClient = new TsaClient(new Uri(url)) { ClientCert = authCertificate };
        }

        /// <summary>
        /// The imprint is already hashed; the request names AlgorithmManager's hash, as
        /// TsaMessageImprint does. Returns the TimeStampToken: the ContentInfo around the
        /// SignedData that the server sent.
        /// </summary>
        public byte[] GetTimeStampToken(PdfPkcs7 caller, byte[] imprint)
        {
            TsaResponse response = tsaClient.GetTsaResponse(new TsaRequest(new TsaMessageImprint(imprint)) { CertificateRequired = true });
            if (!response.Success)
                throw new TsaDataException("Time-stamp not granted: {0} ({1})", response.ResponseType, response.FailureType);
            return response.SignedData.ToTimeStampToken();
        }

        public int GetTokenSizeEstimate()
        {
            return TOKENSIZEESTIMATE;
        }
    }
}
