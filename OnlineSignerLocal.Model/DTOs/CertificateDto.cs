/*
 * Carries a certificate's serial number and subject as plain strings.
 */
namespace OnlineSignerLocal.Model.DTOs
{
    public class CertificateDto
    {
        public string SerialNumber { get; set; }
        public string Subject { get; set; }
    }
}
