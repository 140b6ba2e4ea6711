/*
 * Wraps the container signing logic behind a lazily created singleton and turns any exception into
 * a FATAL log entry plus an INTERNAL/UnknownError result. Sign is the only gated operation. It
 * checks SignerService's shared IsInProcess flag and returns a VALIDATION busy result if the flag
 * is set. Otherwise it runs the signer while holding SignerService's lock with the flag raised.
 * GetFiles and Verify call the signer directly, and each method falls back to the
 * Core.Logics.EdocSigner singleton when no IEdocSigner is passed.
 */
using OnlineSignerLocal.Common.Resources;
using OnlineSignerLocal.Model;
using OnlineSignerLocal.Model.Inputs;
using OnlineSignerLocal.Model.Outputs;
using OnlineSignerLocal.Service.Interfaces.EdocSigner;
using OnlineSignerLocal.Core.Interfaces;
using System;
using OnlineSignerLocal.Service.Services.Signer;
using LogManager;

namespace OnlineSignerLocal.Service.Services.EdocSignerService
{
    /// <summary>
    /// Edoc SignerService
    /// </summary>
    public class EdocSignerService : IEdocSignerService
    {
        /// <summary>
        /// SignerService's lock: container signing, PAdES signing and certificate reads run one at
        /// a time; the shared SignerService flag lets callers that find one running report busy.
        /// </summary>
        private static readonly object _lockObject = SignerService._lockObject;

        /// <summary>
        /// Created on the first read of Instance and then kept for the life of the process; the
        /// private constructor leaves Instance as the only way to obtain one.
        /// </summary>
        static EdocSignerService _instance = null;
        /// <summary>
        /// Private Constructor
        /// </summary>
        private EdocSignerService() { }
        /// <summary>
        /// Singelton object
        /// </summary>
        public static EdocSignerService Instance
        {
            // Double-checked creation: the unlocked null test skips the lock once the instance
            // exists, and ??= inside the lock makes a thread that also saw null reuse the existing
            // object. Because the lock is SignerService's, a first access made during a running
            // signature or certificate read waits for it to finish.
            get { if (_instance == null) { lock (_lockObject) { _instance ??= new EdocSignerService(); return _instance; } } else return _instance; }
        }

        /// <summary>
        /// Edocs the sign.
        /// </summary>
        /// <param name="input">The input.</param>
        /// <returns></returns>
        public LogicResult<SignOutput> Sign(EdocSignInput input, IEdocSigner edocSigner = null)
        {
            try
            {
                // Shares the busy flag with SignerService and PAdES signing, so any of those in
                // progress makes this return VALIDATION with IsInProcess.
                if (SignerService.Instance.IsInProcess)
                {
                    return new LogicResult<SignOutput>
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
                        // The flag is raised only while the lock is held, so other callers that
                        // check it see busy while the signer call runs.
                        SignerService.Instance.IsInProcess = true;
                        // A caller-supplied IEdocSigner replaces the default singleton, and the
                        // signer's LogicResult, success or error, is returned unchanged.
                        var logic = (edocSigner ?? Core.Logics.EdocSigner.Instance).Sign(input);
                        SignerService.Instance.IsInProcess = false;
                        return logic;
                    }
                }
            }
            catch (Exception ex)
            {
                // If the signer throws, the reset after it is skipped, so the flag is cleared
                // here; otherwise every later sign or certificate read would keep reporting
                // IsInProcess.
                SignerService.Instance.IsInProcess = false;
                LoggerFormat.StoreLogs(ex.ToString(), LogLevel.FATAL);
                return new LogicResult<SignOutput>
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
        public LogicResult<FilesOutput> GetFiles(EdocFilesInput input, IEdocSigner edocSigner = null)
        {
            try
            {
                // Not gated by the busy flag or the lock, so file listing can run while a
                // signature is in progress; exceptions become the same INTERNAL result as in Sign.
                return (edocSigner ?? Core.Logics.EdocSigner.Instance).GetFiles(input);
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
        /// <summary>
        /// Verifies the specified input.
        /// </summary>
        /// <param name="input">The input.</param>
        /// <returns></returns>
        public LogicResult<EdocVerifyOutput> Verify(EdocVerifyInput input, IEdocSigner edocSigner = null)
        {
            try
            {
                // Like GetFiles, verification skips the busy check and the lock and passes the
                // signer's result straight through.
                return (edocSigner ?? Core.Logics.EdocSigner.Instance).Verify(input);
            }
            catch (Exception ex)
            {
                LoggerFormat.StoreLogs(ex.ToString(), LogLevel.FATAL);
                return new LogicResult<EdocVerifyOutput>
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
