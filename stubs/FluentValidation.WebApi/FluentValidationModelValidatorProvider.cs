// Replaces FluentValidation.WebApi's FluentValidationModelValidatorProvider (package
// FluentValidation.WebApi): Web API validates each bound input with the validator that its
// [Validator] attribute names, and the errors land in the ModelState.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web.Http;
using System.Web.Http.Metadata;
using System.Web.Http.Validation;
using FluentValidation.Attributes;

namespace FluentValidation.WebApi
{
    public class FluentValidationModelValidatorProvider : ModelValidatorProvider
    {
        /// <summary>
        /// Unlike the library's Configure, this takes no configuration callback and offers no
        /// validator factory; validators come only from the [Validator] attribute on the model
        /// type.
        /// </summary>
        public static void Configure(HttpConfiguration configuration) =>
            configuration.Services.Add(typeof(ModelValidatorProvider), new FluentValidationModelValidatorProvider());

        public override IEnumerable<ModelValidator> GetValidators(ModelMetadata metadata, IEnumerable<ModelValidatorProvider> validatorProviders)
        {
            var attribute = metadata.ModelType.GetCustomAttribute<ValidatorAttribute>();
            if (attribute != null)
                yield return new FluentModelValidator(validatorProviders, (IValidator)System.Activator.CreateInstance(attribute.ValidatorType));
        }

        private sealed class FluentModelValidator : ModelValidator
        {
            private readonly IValidator _validator;

            public FluentModelValidator(IEnumerable<ModelValidatorProvider> validatorProviders, IValidator validator) : base(validatorProviders)
            {
                _validator = validator;
            }

            public override IEnumerable<ModelValidationResult> Validate(ModelMetadata metadata, object container)
            {
                if (metadata.Model == null)
                    return Enumerable.Empty<ModelValidationResult>();
                return _validator.Validate(new ValidationContext<object>(metadata.Model)).Errors
                    .Select(error => new ModelValidationResult { MemberName = error.PropertyName, Message = error.ErrorMessage });
            }
        }
    }
}
