/*
 * Owns the IsInProcess flag and the lock that the container and PAdES signing services also use,
 * and exposes the general signer operations behind a lazily created singleton.
 * ReadCertificatesFromStore is the only operation here gated by the flag: while any gated
 * operation is running, it returns a VALIDATION IsInProcess result. Otherwise it raises the flag,
 * reads under the lock, logs the first certificate's serial number and clears the flag.
 * GetSupportedFormats, SignFormats and TsaClients call the signer directly. Every method falls
 * back to the Core.Logics.Signer singleton when no ISigner is passed and maps exceptions to a
 * FATAL log entry and an INTERNAL/UnknownError result.
 */
using System;
using System.Linq;
using LogManager;
using OnlineSignerLocal.Common.Resources;
using OnlineSignerLocal.Model;
using OnlineSignerLocal.Model.Inputs;
using OnlineSignerLocal.Model.Outputs;
using OnlineSignerLocal.Service.Interfaces.ISignerServices;

namespace OnlineSignerLocal.Service.Services.Signer
{
    /// <summary>
    /// OnlineSignerService
    /// </summary>
    public class SignerService : ISignerService
    {
        /// <summary>
        /// Also guards the first creation of the singleton, so certificate reads and first-time
        /// creation contend for this same lock. The PAdES and container signing services share it,
        /// so no two of these operations run together.
        /// </summary>
        internal static readonly object _lockObject = new object();
        /// <summary>
        /// Set once by Instance; the other services reach IsInProcess through this one object, so
        /// they all read and write the same flag value.
        /// </summary>
        static SignerService _instance = null;
        /// <summary>
        /// Is In process
        /// </summary>
        public bool IsInProcess { get; set; }
        /// <summary>
        /// Private Constructor
        /// </summary>
        private SignerService() { IsInProcess = false; }
        /// <summary>
        /// Singelton object
        /// </summary>
        public static SignerService Instance
        {
            // Double-checked creation: ??= inside the lock stops two threads that both saw null
            // from making separate instances, and the constructor starts IsInProcess at false.
            get { if (_instance == null) { lock (_lockObject) { _instance ??= new SignerService(); return _instance; } } else return _instance; }
        }
        /// <summary>
        /// Gets the supported formats.
        /// </summary>
        /// <returns></returns>
        public LogicResult<SignFormatsOutput> GetSupportedFormats(SignFormatsInput input, Core.Interfaces.ISigner signer = null)
        {
            try
            {
                // Format lookup is not gated by the busy flag and passes the signer's result
                // through unchanged.
                return (signer ?? Core.Logics.Signer.Instance).GetSupportedFormats(input);
            }
            catch (Exception ex)
            {
                LoggerFormat.StoreLogs(ex.ToString(), LogLevel.FATAL);
                return new LogicResult<SignFormatsOutput>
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
        /// Reads the certificates from store.
        /// </summary>
        /// <returns></returns>
        public LogicResult<ReadCertificatesFromStoreOutput> ReadCertificatesFromStore(Core.Interfaces.ISigner signer = null)
        {
            try
            {
                // This flag is the busy gate shared with the PAdES and container signing services.
                // While any of them is running, callers get VALIDATION with IsInProcess instead
                // of waiting.
                if (IsInProcess)
                {
                    return new LogicResult<ReadCertificatesFromStoreOutput>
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
                        // Raised only while this lock is held, so the other services that check it
                        // refuse to start while the read runs.
                        IsInProcess = true;
                        var logic = (signer ?? Core.Logics.Signer.Instance).ReadCertificatesFromStore();
                        IsInProcess = false;
                        // The null-conditional chain logs an empty serial instead of throwing when
                        // the result has no output, no certificate list or an empty list. It runs
                        // after the flag is cleared but still inside the lock.
                        LoggerFormat.StoreLogs("ReadCertificatesFromStore : First Certificate " + logic.Output?.Certificates?.FirstOrDefault()?.SerialNumber + " ", LogLevel.DEBUG);
                        return logic;
                    }
                }
            }
            catch (Exception ex)
            {
                // A throwing read skips the reset above, so the flag is cleared here; otherwise
                // every later signing or certificate read would be refused as busy.
                IsInProcess = false;
                LoggerFormat.StoreLogs(ex.ToString(), LogLevel.FATAL);
                return new LogicResult<ReadCertificatesFromStoreOutput>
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
        /// Signs the formats.
        /// </summary>
        /// <returns></returns>
        public LogicResult<SignFormatsOutput> SignFormats(Core.Interfaces.ISigner signer = null)
        {
            try
            {
                // Neither gated nor locked; it returns the signer's result as is.
                return (signer ?? Core.Logics.Signer.Instance).SignFormats();
            }
            catch (Exception ex)
            {
                LoggerFormat.StoreLogs(ex.ToString(), LogLevel.FATAL);
                return new LogicResult<SignFormatsOutput>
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
        /// Gets the time stamp clients.
        /// </summary>
        /// <returns></returns>
        public LogicResult<TsaClientsOutput> TsaClients(Core.Interfaces.ISigner signer = null)
        {
            try
            {
                // Like SignFormats, the time stamp client list is fetched without the busy check,
                // and only an exception turns into the UnknownError result.
                return (signer ?? Core.Logics.Signer.Instance).TsaClients();
            }
            catch (Exception ex)
            {
                LoggerFormat.StoreLogs(ex.ToString(), LogLevel.FATAL);
                return new LogicResult<TsaClientsOutput>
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
