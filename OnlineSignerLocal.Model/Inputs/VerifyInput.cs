/*
 * Request to verify data, carrying content bytes, separate signature bytes and a format name. It
 * is bound by attribute to a validator that checks only SignFormat and RawData, so
 * SignatureFileRawData may be null or empty.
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
    [Validator(typeof(VerifyInputValidator))]
    public class VerifyInput : Input
    {
        public byte[] SignatureFileRawData { get; set; }
        public string SignFormat { get; set; }
        public byte[] RawData { get; set; }
    }

    public class VerifyInputValidator : AbstractValidator<VerifyInput>
    {
        public VerifyInputValidator()
        {
            // SignFormat must exactly equal one of the SignFormats enum member names. The string
            // comparison is case-sensitive, so a differently cased name fails with NOTFOUND.
            RuleFor(t => t.SignFormat).NotEmpty().WithMessage(x => string.Format(Resource.NOTEMPTY, "SignFormat"))
                                   .Must(x => Enum.GetNames(typeof(SignFormats)).Contains(x)).WithMessage(x => string.Format(Resource.NOTFOUND, "SignFormat"));
            // NotEmpty on a byte array rejects null and zero length. The Must rule tests the same
            // condition and reports the same NOTEMPTY message for RawData.
            RuleFor(t => t.RawData).NotEmpty().WithMessage(x => string.Format(Resource.NOTEMPTY, "RawData"))
                                         .Must(x => x != null && x.Length > 0).WithMessage(x => string.Format(Resource.NOTEMPTY, "RawData"));
        }
    }
}
