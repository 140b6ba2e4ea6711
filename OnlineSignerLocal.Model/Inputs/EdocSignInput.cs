/*
 * Groups files, a certificate serial number and a TSA client name for a signing request, with no
 * validator attribute attached.
 */
using OnlineSignerLocal.Model.DTOs;
using System.Collections.Generic;

namespace OnlineSignerLocal.Model.Inputs
{
    public class EdocSignInput : Input
    {
        public string TsaClientName { get; set; }
        public string SignCertificateSerialNumber { get; set; }
        public List<FileDetailDto> Files { get; set; }

        public EdocSignInput()
        {
        }
    }
}
