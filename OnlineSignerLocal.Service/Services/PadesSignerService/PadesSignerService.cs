/*
 * Wraps the PAdES signing logic behind a lazily created singleton and uses the same busy gate as
 * the container signing service. Sign returns a VALIDATION IsInProcess result when SignerService's
 * shared flag is set. Otherwise it raises the flag, runs the signer under SignerService's lock and
 * then clears the flag. GetFiles calls the signer directly with no gate. Each method falls back to
 * the Core.Logics.PadesSigner singleton when no IPadesSigner is passed and turns any exception
 * into a logged INTERNAL/UnknownError result.
 */
using OnlineSignerLocal.Common.Resources;
using OnlineSignerLocal.Model;
using OnlineSignerLocal.Model.Inputs;
using OnlineSignerLocal.Model.Outputs;
using OnlineSignerLocal.Service.Interfaces.IPadesSignerServices;
using System;
using OnlineSignerLocal.Service.Services.Signer;
using LogManager;

namespace OnlineSignerLocal.Service.Services.PadesSignerService
{
    /// <summary>
    /// Pades SignerService
    /// </summary>
    public partial class PadesSignerService : IPadesSignerService
    {
        /// <summary>
        /// SignerService's lock: PAdES signing, container signing and certificate reads run one at
        /// a time; the shared SignerService flag lets callers that find one running report busy.
        /// </summary>
        private static readonly object _lockObject = SignerService._lockObject;

        static PadesSignerService _instance = null;
        /// <summary>
        /// Private Constructor
        /// </summary>
        private PadesSignerService() { }
        /// <summary>
        /// Singelton object
        /// </summary>
        public static PadesSignerService Instance
        {
            // Lazy creation happens under the shared lock, so the first access can wait behind an
            // ongoing signature or certificate read; later reads return the stored instance
            // without locking.
            get { if (_instance == null) { lock (_lockObject) { _instance ??= new PadesSignerService(); return _instance; } } else return _instance; }
        }

        /// <summary>
        /// PADES Signs the specified input.
        /// </summary>
        /// <param name="input">The input.</param>
        /// <returns></returns>
        public LogicResult<PadesSignOutput> Sign(PadesSignInput input, Core.Interfaces.IPadesSigner padesSigner = null)
        {
            try
            {
                // Container signing and certificate reads set this same flag, so any of them in
                // progress makes this call return busy instead of waiting.
                if (SignerService.Instance.IsInProcess)
                {
                    return new LogicResult<PadesSignOutput>
                    {
                        Error = new Common.Error
                        {
                            HttpStatusCode = Common.Enums.HttpStatusCodes.VALIDATION,
                            StatusCode = Common.Enums.StatusCodes.IsInProcess,
                            Message = Resource.ISINPROGRESS
                        }
                    };
                }
                else
                {
                    lock (_lockObject)
                    {
                        SignerService.Instance.IsInProcess = true;
                        // The PAdES signer's result, error or not, is returned as is; only an
                        // exception leads to the catch below.
                        var logic = (padesSigner ?? Core.Logics.PadesSigner.Instance).Sign(input);
                        SignerService.Instance.IsInProcess = false;
                        return logic;
                    }
                }
            }
            catch (Exception ex)
            {
                // Clears the flag that the signer's exception left raised, so later sign and
                // certificate-read calls are not refused as busy.
                SignerService.Instance.IsInProcess = false;
                LoggerFormat.StoreLogs(ex.ToString(), LogLevel.FATAL);
                return new LogicResult<PadesSignOutput>
                {
                    Error = new Common.Error
                    {
                        HttpStatusCode = Common.Enums.HttpStatusCodes.INTERNAL,
                        StatusCode = Common.Enums.StatusCodes.UnknownError,
                        Message = Resource.UNKNOWNERROR
                    }
                };
            }
        }

        /// <summary>
        /// Gets the files.
        /// </summary>
        /// <param name="input">The input.</param>
        /// <returns></returns>
        public LogicResult<FilesOutput> GetFiles(PadesFilesInput input, Core.Interfaces.IPadesSigner padesSigner = null)
        {
            try
            {
                // Listing files takes neither the flag nor the lock, so it can run alongside a
                // signature.
                return (padesSigner ?? Core.Logics.PadesSigner.Instance).GetFiles(input);
            }
            catch (Exception ex)
            {
                LoggerFormat.StoreLogs(ex.ToString(), LogLevel.FATAL);
                return new LogicResult<FilesOutput>
                {
                    Error = new Common.Error
                    {
                        HttpStatusCode = Common.Enums.HttpStatusCodes.INTERNAL,
                        StatusCode = Common.Enums.StatusCodes.UnknownError,
                        Message = Resource.UNKNOWNERROR
                    }
                };
            }
        }
    }
}
