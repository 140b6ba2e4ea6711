// Replaces FluentValidation.Attributes.ValidatorAttribute (FluentValidation 8's attribute
// package; FluentValidation 9.5.4, the version served here, dropped it): names the validator
// type of a model class.
using System;

namespace FluentValidation.Attributes
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Parameter)]
    public class ValidatorAttribute : Attribute
    {
        public Type ValidatorType { get; }

        public ValidatorAttribute(Type validatorType)
        {
            ValidatorType = validatorType;
        }
    }
}
