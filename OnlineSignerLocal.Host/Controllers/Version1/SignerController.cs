/*
 * Exposes signing endpoints under the "signer" route prefix for API version 1. Each of the four
 * POST actions picks a format service by comparing the request's SignFormat text with the Edoc and
 * Pades enum names. It then copies the relevant fields into that service's own input type, and
 * returns a validation error result when neither name matches. The GET actions pass straight
 * through to the shared signer service. Every response goes through the base controller's Result.
 */
using OnlineSignerLocal.Common;
using OnlineSignerLocal.Common.Enums;
using OnlineSignerLocal.Common.Resources;
using OnlineSignerLocal.Host.Routing;
using OnlineSignerLocal.Model;
using OnlineSignerLocal.Model.Inputs;
using OnlineSignerLocal.Model.Outputs;
using OnlineSignerLocal.Service.Interfaces.ISignerServices;
using OnlineSignerLocal.Service.Services.EdocSignerService;
using OnlineSignerLocal.Service.Services.PadesSignerService;
using OnlineSignerLocal.Service.Services.Signer;
using System.Web.Http;
using SignFormatTypes = OnlineSignerLocal.Common.Enums.SignFormats;

namespace OnlineSignerLocal.Host.Controllers.Version1
{
    /// <summary>
    /// Each action's Route value is appended to this prefix, so BaseSign is reached at
    /// signer/basesign under the version-1 prefix.
    /// </summary>
    [ApiVersion1RoutePrefix("signer")]
    public class SignerController : BaseController
    {
        #region Fields

        /// <summary>
        /// Used only by the GET endpoints; the format-specific services are read from their own
        /// Instance properties on each call.
        /// </summary>
        private readonly ISignerService _signerService;

        #endregion


        #region Ctor

        public SignerController()
        {
            // Reuses SignerService.Instance instead of creating a service for each controller
            // instance.
            _signerService = SignerService.Instance;
        }

        #endregion
        #region Methods

        [Route("basesign"), HttpPost]
        public IHttpActionResult BaseSign(BaseSignInput input)
        {
            // The comparison is exact and case-sensitive against the enum member name, so "edoc",
            // "EDOC" or a null SignFormat all fall through to the error result.
            if (input.SignFormat == SignFormatTypes.Edoc.ToString())
                return Result(EdocSignerService.Instance.Sign(new EdocSignInput()
                {
                    SignCertificateSerialNumber = input.SignCertificateSerialNumber,
                    Files = input.Files
                }));
            else if (input.SignFormat == SignFormatTypes.Pades.ToString())
                return Result(PadesSignerService.Instance.Sign(new PadesSignInput()
                {
                    SignCertificateSerialNumber = input.SignCertificateSerialNumber,
                    Files = input.Files
                }));

            // This is reached for any other format value; the error comes back as a result object
            // rather than as a thrown exception.
            return Result(SignFormatError());
        }

        [Route("fullsign"), HttpPost]
        public IHttpActionResult FullSign(FullSignInput input)
        {
            // The dispatch matches BaseSign, except that the TSA client name is also passed on to
            // the chosen service.
            if (input.SignFormat == SignFormatTypes.Edoc.ToString())
                return Result(EdocSignerService.Instance.Sign(new EdocSignInput()
                {
                    SignCertificateSerialNumber = input.SignCertificateSerialNumber,
                    Files = input.Files,
                    TsaClientName = input.TsaClientName
                }));
            else if (input.SignFormat == SignFormatTypes.Pades.ToString())
                return Result(PadesSignerService.Instance.Sign(new PadesSignInput()
                {
                    SignCertificateSerialNumber = input.SignCertificateSerialNumber,
                    Files = input.Files,
                    TsaClientName = input.TsaClientName
                }));

            return Result(SignFormatError());
        }

        [Route("verify"), HttpPost]
        public IHttpActionResult Verify(VerifyInput input)
        {
            // Verification sends only the raw signed data; no certificate serial number or TSA
            // client is forwarded.
            if (input.SignFormat == SignFormatTypes.Edoc.ToString())
                return Result(EdocSignerService.Instance.Verify(new EdocVerifyInput()
                {
                    RawData = input.RawData
                }));
            else if (input.SignFormat == SignFormatTypes.Pades.ToString())
                return Result(PadesSignerService.Instance.Verify(new PadesVerifyInput()
                {
                    RawData = input.RawData
                }));

            return Result(SignFormatError());
        }

        [Route("getfiles"), HttpPost]
        public IHttpActionResult GetFiles(FilesInput input)
        {
            // The raw data is forwarded unchanged to the GetFiles method of whichever format
            // matched.
            if (input.SignFormat == SignFormatTypes.Edoc.ToString())
                return Result(EdocSignerService.Instance.GetFiles(new EdocFilesInput()
                {
                    RawData = input.RawData
                }));
            else if (input.SignFormat == SignFormatTypes.Pades.ToString())
                return Result(PadesSignerService.Instance.GetFiles(new PadesFilesInput()
                {
                    RawData = input.RawData
                }));

            return Result(SignFormatError());
        }

        [Route("getsupportedformats"), HttpGet]
        public IHttpActionResult GetSupportedFormats(string serialNumber) => Result(_signerService.GetSupportedFormats(new SignFormatsInput()
        {
            SerialNumber = serialNumber
        }));

        [Route("readcertificatesfromstore"), HttpGet]
        public IHttpActionResult ReadCertificatesFromStore() => Result(_signerService.ReadCertificatesFromStore());

        [Route("signformats"), HttpGet]
        public IHttpActionResult SignFormats() => Result(_signerService.SignFormats());

        [Route("tsaclients"), HttpGet]
        public IHttpActionResult TsaClients() => Result(_signerService.TsaClients());

        /// <summary>
        /// Builds a failed LogicResult that carries the sign-format status code, the validation
        /// HTTP status category and the message from the Resource strings. All three POST-style
        /// dispatchers share it for unmatched formats.
        /// </summary>
        private static LogicResult<Output> SignFormatError() => new LogicResult<Output>()
        {
            Error = new Error()
            {
                StatusCode = StatusCodes.SignFormatsCaseError,
                HttpStatusCode = HttpStatusCodes.VALIDATION,
                Message = Resource.SIGNFORMATSCASEERROR
            }
        };

        #endregion
    }
}
