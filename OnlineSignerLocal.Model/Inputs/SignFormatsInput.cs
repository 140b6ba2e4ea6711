/*
 * Request carrying a certificate serial number, bound by attribute to a FluentValidation validator
 * that requires it to be non-empty and exactly 28 characters long.
 */
using FluentValidation;
using FluentValidation.Attributes;
using OnlineSignerLocal.Common.Resources;

namespace OnlineSignerLocal.Model.Inputs
{
    [Validator(typeof(SignFormatsInputValidator))]
    public class SignFormatsInput : Input
    {
        public string SerialNumber { get; set; }
    }

    public class SignFormatsInputValidator : AbstractValidator<SignFormatsInput>
    {
        public SignFormatsInputValidator()
        {
            // NotEmpty catches null, empty and whitespace. Length(28) sets both minimum and
            // maximum to 28, so a 27- or 29-character value fails with LENGTHMUSTBE formatted with
            // "SerialNumber" and 28.
            RuleFor(t => t.SerialNumber).NotEmpty().WithMessage(x => string.Format(Resource.NOTEMPTY, "SerialNumber"))
                                        .Length(28).WithMessage(x => string.Format(Resource.LENGTHMUSTBE, "SerialNumber", 28));
        }
    }
}
