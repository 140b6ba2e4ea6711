using System;
using System.Security.Cryptography.X509Certificates;
using DorreTor.TsaBase;
using DorreTor.UtilAsn1Codec;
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
        private static readonly ObjectId SignedDataOid = new ObjectId("1.2.840.113549.1.7.2");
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

            Asn1Block token = new Asn1Block();
            token.StartSequence();
            token.AddOid(SignedDataOid);
            token.StartExplicit(Asn1Tag.ContextSpecificC0);
            token.AddData(response.SignedData.RawData);
            token.EndExplicit();
            token.EndSequence();
            return token.GetBuffer();
        }

        public int GetTokenSizeEstimate()
        {
            return TOKENSIZEESTIMATE;
        }
    }
}
