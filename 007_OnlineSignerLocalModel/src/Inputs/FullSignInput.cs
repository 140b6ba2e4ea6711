using FluentValidation.Attributes;
using OnlineSignerLocal.Model.DTOs;
using System.Collections.Generic;

namespace OnlineSignerLocal.Model.Inputs
{
    /// <summary>
    /// The attribute names FullSignInputValidator, so its rules rather than
    /// BaseSignInputValidator's govern this shape, even though the fields match and TsaClientName
    /// is added.
    /// </summary>
    [Validator(typeof(FullSignInputValidator))]
    public class FullSignInput : Input
    {
        public byte[] SignatureFileRawData { get; set; }

        public string SignFormat { get; set; }
        public string TsaClientName { get; set; }
        public bool IsDetached { get; set; }
        public string SignCertificateSerialNumber { get; set; }
        public List<FileDetailDto> Files { get; set; }

        public FullSignInput()
        {
        }
    }
}
