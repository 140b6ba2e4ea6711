/*
 * Bundles the signing inputs: the signing and authentication certificates, plus the name of a
 * time-stamp authority client.
 */
using System.Security.Cryptography.X509Certificates;

namespace OnlineSignerLocal.Model.DTOs
{
  public class PadesSignDto
  {
    public X509Certificate2 SigningCertificate { get; set; }
    public X509Certificate2 AuthCertificate { get; set; }
    public string TsaClientName { get; set; }
  }
}
