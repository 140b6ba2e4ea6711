/*
 * Returns a list of certificate DTOs, held in Certificates, as an Output for LogicResult.
 */
using OnlineSignerLocal.Model.DTOs;
using System.Collections.Generic;

namespace OnlineSignerLocal.Model.Outputs
{
    public class ReadCertificatesFromStoreOutput : Output
    {
        public List<CertificateDto> Certificates { get; set; }

        public ReadCertificatesFromStoreOutput()
        {
        }
    }
}
