namespace PadesSignerLib.Internal
{
    /// <summary>
    /// The signer certificate as the CMS builder gets it: its serial number and its DER bytes.
    /// </summary>
    internal class CertificateInfo
    {
        public string Id { get; set; }
        public byte[] RawValue { get; set; }
    }
}
