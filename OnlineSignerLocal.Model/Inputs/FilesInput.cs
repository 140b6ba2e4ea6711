/*
 * Pairs a sign-format name with raw bytes and checks both with FluentValidation before use.
 */
using FluentValidation;
using FluentValidation.Attributes;
using OnlineSignerLocal.Common;
using OnlineSignerLocal.Common.Enums;
using OnlineSignerLocal.Common.Resources;
using System;
using System.Linq;

namespace OnlineSignerLocal.Model.Inputs
{
    /// <summary>
    /// The attribute links FilesInput to GetFilesInputValidator, even though the names differ.
    /// </summary>
    [Validator(typeof(GetFilesInputValidator))]
    public class FilesInput : Input
    {
        public string SignFormat { get; set; }
        public byte[] RawData { get; set; }

        public FilesInput()
        {
        }
    }

    public class GetFilesInputValidator : AbstractValidator<FilesInput>
    {
        public GetFilesInputValidator()
        {
            // The format must equal a SignFormats member name exactly, including case, or it fails
            // with NOTFOUND.
            RuleFor(t => t.SignFormat).NotEmpty().WithMessage(x => string.Format(Resource.NOTEMPTY, nameof(FilesInput.SignFormat)))
                    .Must(x => Enum.GetNames(typeof(SignFormats)).Contains(x)).WithMessage(x => string.Format(Resource.NOTFOUND, nameof(FilesInput.SignFormat)));
            // NotEmpty fails both a null and a zero-length array, so an upload of no bytes is
            // rejected with NOTEMPTY.
            RuleFor(t => t.RawData).NotEmpty().WithMessage(x => string.Format(Resource.NOTEMPTY, nameof(FilesInput.RawData)))
                .Must(x => x != null && x.Length > 0).WithMessage(x => string.Format(Resource.NOTEMPTY, nameof(FilesInput.RawData)));
        }
    }
}
