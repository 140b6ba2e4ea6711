/*
 * Exposes the certificate and format queries as LogicResult outputs through one shared instance.
 * Each method only wraps what an IManager returns, creating a Manager when none is passed. Manager
 * has no fields, so a new one per call carries no state between calls.
 */
using OnlineSignerLocal.Core.Interfaces;
using OnlineSignerLocal.Model;
using OnlineSignerLocal.Model.DTOs;
using OnlineSignerLocal.Model.Inputs;
using OnlineSignerLocal.Model.Outputs;

namespace OnlineSignerLocal.Core.Logics
{
    ///<inheritdoc cref="ISigner"></inheritdoc>
    public class Signer : ISigner
    {
        private static Signer _instance = null;
        private static readonly object _lockObject = new object();

        private Signer()
        {
        }

        /// <summary>
        /// Lazy creation with double-checked locking. Once the instance exists the lock is skipped,
        /// and inside the lock the ?? keeps two racing threads from building two instances.
        /// </summary>
        public static Signer Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lockObject)
                    {
                        return _instance ?? (_instance = new Signer());
                    }
                }
                else
                {
                    return _instance;
                }
            }
        }

        /// <summary>
        /// A certificate whose root is not found gives an empty SignFormats list. A format name in
        /// settings that is not a SignFormats member makes Manager throw instead.
        /// </summary>
        public LogicResult<SignFormatsOutput> GetSupportedFormats(SignFormatsInput input, IManager Manager = null)
        {
            return new LogicResult<SignFormatsOutput>
            {
                Output = new SignFormatsOutput
                {
                    SignFormats = (Manager ?? new Manager()).GetSupportedFormats(input.SerialNumber)
                }
            };
        }

        /// <summary>
        /// Certificates that fail any check in Manager are left out rather than reported.
        /// </summary>
        public LogicResult<ReadCertificatesFromStoreOutput> ReadCertificatesFromStore(IManager Manager = null)
        {
            return new LogicResult<ReadCertificatesFromStoreOutput>
            {
                Output = new ReadCertificatesFromStoreOutput
                {
                    Certificates = (Manager ?? new Manager()).ReadCertificatesFromStore()
                }
            };
        }

        public LogicResult<SignFormatsOutput> SignFormats(IManager Manager = null)
        {
            return new LogicResult<SignFormatsOutput>
            {
                Output = new SignFormatsOutput
                {
                    SignFormats = (Manager ?? new Manager()).SignFormats()
                }
            };
        }

        public LogicResult<TsaClientsOutput> TsaClients(IManager Manager = null)
        {
            return new LogicResult<TsaClientsOutput>
            {
                Output = new TsaClientsOutput
                {
                    TsaClients = (Manager ?? new Manager()).TsaClients()
                }
            };
        }
    }
}
