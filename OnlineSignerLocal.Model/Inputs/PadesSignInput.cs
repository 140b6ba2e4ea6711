/*
 * Request carrying a TSA client name, a signing certificate serial number and a list of file
 * details, with no validator attached.
 */
using OnlineSignerLocal.Model.DTOs;
using System.Collections.Generic;

namespace OnlineSignerLocal.Model.Inputs
{
    public class PadesSignInput : Input
    {
        public string TsaClientName { get; set; }
        public string SignCertificateSerialNumber { get; set; }
        public List<FileDetailDto> Files { get; set; }
    }
}
