using System;
using System.Security.Cryptography.X509Certificates;
using DorreTor.CertificatesBase;
using DorreTor.Ocsp.Client;
using DorreTor.UtilAsn1Codec;
using LogManager;

namespace OcspQuery
{
    /// <summary>
    /// Example of the OCSP client job, which the program itself does not call: asks a responder for
    /// one certificate's status through OcspClient.QueryOcspServer(CertID) and prints it.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: OcspQuery.exe <responder url> <issuer certificate file> <serial number in hex>");
                return 2;
            }
            LoggerFormat.SetLogger(log4net.LogManager.GetLogger("OcspQuery"));
            var client = new OcspClient(new Uri(args[0]));
            var certId = new CertID(new X509Certificate2(args[1]), new CertificateSerialNumber(args[2]), ObjectId.Sha1);
            var response = client.QueryOcspServer(certId);
            var status = response.RevocationStatus;
            Console.WriteLine($"{response.Cert.SerialNumber}: {status.Status}"
                + (status.Revoked ? $" since {status.RevocationTime:u} ({status.Reason})" : ""));
            return 0;
        }
    }
}
