/*
 * Carries a signing request made of files, a format name, a detached flag and a certificate serial
 * number, and checks it with FluentValidation. The request validator checks the file list as a
 * whole, then passes each file to the per-file validator through RuleForEach, so errors from both
 * levels land in one result.
 */
using FluentValidation;
using FluentValidation.Attributes;
using OnlineSignerLocal.Common;
using OnlineSignerLocal.Common.Enums;
using OnlineSignerLocal.Common.Resources;
using OnlineSignerLocal.Model.DTOs;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OnlineSignerLocal.Model.Inputs
{
    /// <summary>
    /// Lets an attribute-driven FluentValidation validator factory find the validator for this
    /// type.
    /// </summary>
    [Validator(typeof(BaseSignInputValidator))]
    public class BaseSignInput : Input
    {
        public byte[] SignatureFileRawData { get; set; }

        public string SignFormat { get; set; }
        public bool IsDetached { get; set; }
        public string SignCertificateSerialNumber { get; set; }
        public List<FileDetailDto> Files { get; set; }

        public BaseSignInput()
        {
        }
    }

    public class BaseSignInputValidator : AbstractValidator<BaseSignInput>
    {
        public BaseSignInputValidator()
        {
            // Matching against SignFormats member names is case-sensitive, and a null value makes
            // Contains return false rather than throw.
            RuleFor(t => t.SignFormat).NotEmpty().WithMessage(x => string.Format(Resource.NOTEMPTY, nameof(BaseSignInput.SignFormat)))
                .Must(x => Enum.GetNames(typeof(SignFormats)).Contains(x)).WithMessage(x => string.Format(Resource.NOTFOUND, nameof(BaseSignInput.SignFormat)));

            // Names are compared ordinally: a.pdf, a.pdf, b.pdf gives two distinct names against
            // three entries and fails with SAMENAMES, while A.pdf and a.pdf pass.
            RuleFor(t => t.Files).NotEmpty().WithMessage(x => string.Format(Resource.NOTEMPTY, nameof(BaseSignInput.Files)))
                .Must(x => x != null && x.Count > 0).WithMessage(x => string.Format(Resource.NOTEMPTY, nameof(BaseSignInput.Files)))
                .Must(x => x != null && x.Select(s => s.Name).Distinct().Count() == x.Count).WithMessage(x => Resource.SAMENAMES);

            // A name containing .edoc anywhere forces the list to hold exactly one file, so x.edoc
            // with y.pdf fails.
            When(t => t.Files != null && t.Files.Exists(p => p.Name != null && p.Name.Contains(".edoc")), () =>
            {
                RuleFor(t => t.Files).Must(x => x != null && x.Count == 1).WithMessage(x => Resource.INVALIDEXTENSION);
            });

            RuleForEach(t => t.Files).SetValidator(new BaseSignInputFileDetailDtoValidator());
        }
    }

    public class BaseSignInputFileDetailDtoValidator : AbstractValidator<FileDetailDto>
    {
        public BaseSignInputFileDetailDtoValidator()
        {
            // Splitting on the platform's invalid file-name characters yields one piece only when
            // none of them occur, so a/b.pdf fails with ISINVALID.
            RuleFor(t => t.Name).NotEmpty().WithMessage(x => string.Format(Resource.NOTEMPTY, nameof(FileDetailDto.Name)))
                .Must(x => x != null && x.Split(System.IO.Path.GetInvalidFileNameChars()).Length == 1).WithMessage(x => string.Format(Resource.ISINVALID, nameof(FileDetailDto.Name)));

            RuleFor(t => t.RawData).NotEmpty().WithMessage(x => string.Format(Resource.NOTEMPTY, nameof(FileDetailDto.RawData)))
                .Must(x => x != null && x.Length > 0).WithMessage(x => string.Format(Resource.NOTEMPTY, nameof(FileDetailDto.RawData)));
        }
    }
}
