/*
 * Checks a full signing request, which adds a TSA client name to the fields of the base signing
 * request. Request-level rules cover the TSA client, the format, the length of the certificate
 * serial number and the file list. Each listed file then goes through a nested validator that
 * checks its name characters and non-empty content.
 */
using FluentValidation;
using FluentValidation.Attributes;
using OnlineSignerLocal.Common.Enums;
using OnlineSignerLocal.Common.Resources;
using OnlineSignerLocal.Model.DTOs;
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;

namespace OnlineSignerLocal.Model.Inputs
{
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

    public class FullSignInputValidator : AbstractValidator<FullSignInput>
    {
        public FullSignInputValidator()
        {
            // Like SignFormat, TsaClientName must match a member name of its enum exactly, and a
            // null value fails NotEmpty and makes Contains return false.
            RuleFor(t => t.TsaClientName).NotEmpty().WithMessage(x => string.Format(Resource.NOTEMPTY, "TsaClientName"))
                           .Must(x => Enum.GetNames(typeof(TsaClients)).Contains(x)).WithMessage(x => string.Format(Resource.NOTFOUND, "TsaClientName"));

            RuleFor(t => t.SignFormat).NotEmpty().WithMessage(x => string.Format(Resource.NOTEMPTY, "SignFormat"))
                           .Must(x => Enum.GetNames(typeof(SignFormats)).Contains(x)).WithMessage(x => string.Format(Resource.NOTFOUND, "SignFormat"));

            // Length(28) requires exactly 28 characters, so a serial of 27 or 29 characters fails
            // with LENGTHMUSTBE, formatted with the property name and 28.
            RuleFor(t => t.SignCertificateSerialNumber).NotEmpty().WithMessage(x => string.Format(Resource.NOTEMPTY, "SignCertificateSerialNumber"))
                           .Length(28).WithMessage(x => string.Format(Resource.LENGTHMUSTBE, "SignCertificateSerialNumber", 28));

            // Duplicates are found by comparing the distinct name count with the list count, and
            // two null names also count as a duplicate.
            RuleFor(t => t.Files).NotEmpty().WithMessage(x => string.Format(Resource.NOTEMPTY, "Files"))
                           .Must(x => x != null && x.Count > 0).WithMessage(x => string.Format(Resource.NOTEMPTY, "Files"))
                           .Must(x => x != null && x.Select(s => s.Name).Distinct().Count() == x.Count).WithMessage(x => Resource.SAMENAMES);

            // The When condition gates only this rule: a list with any name containing .edoc must
            // have exactly one entry, so x.edoc alone passes and x.edoc with y.pdf fails.
            RuleFor(t => t.Files)
                            .Must(x => x != null && x.Count == 1)
                            .When(x => x.Files != null && x.Files.Any(p => p.Name != null && p.Name.Contains(".edoc")))
                            .WithMessage(x => Resource.INVALIDEXTENSION);


            RuleForEach(t => t.Files).SetValidator(new FullSignInputFileDetailDtoValidator());
        }
    }

    public class FullSignInputFileDetailDtoValidator : AbstractValidator<Model.DTOs.FileDetailDto>
    {
        public FullSignInputFileDetailDtoValidator()
        {
            // An empty name passes the split check, because splitting an empty string yields one
            // piece, so NotEmpty is what rejects it.
            RuleFor(t => t.Name).NotEmpty().WithMessage(x => string.Format(Resource.NOTEMPTY, "Name"))
                                       .Must(x => x != null && x.Split(Path.GetInvalidFileNameChars()).Length == 1).WithMessage(x => string.Format(Resource.ISINVALID, "Name"));

            RuleFor(t => t.RawData).NotEmpty().WithMessage(x => string.Format(Resource.NOTEMPTY, "RawData"))
                           .Must(x => x != null && x.Length > 0).WithMessage(x => string.Format(Resource.NOTEMPTY, "RawData"));
        }
    }
}
