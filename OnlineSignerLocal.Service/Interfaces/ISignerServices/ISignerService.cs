using OnlineSignerLocal.Core.Interfaces;
using OnlineSignerLocal.Model;
using OnlineSignerLocal.Model.Inputs;
using OnlineSignerLocal.Model.Outputs;

namespace OnlineSignerLocal.Service.Interfaces.ISignerServices
{
    /// <summary>
    /// Signer interface
    /// </summary>
    public interface ISignerService
    {
        /// <summary>
        /// Gets the supported formats.
        /// </summary>
        /// <returns></returns>
        LogicResult<SignFormatsOutput> GetSupportedFormats(SignFormatsInput input, Core.Interfaces.ISigner signer = null);
        /// <summary>
        /// Reads the certificates from store.
        /// </summary>
        /// <returns></returns>
        LogicResult<ReadCertificatesFromStoreOutput> ReadCertificatesFromStore(Core.Interfaces.ISigner signer = null);
        /// <summary>
        /// Signs the formats.
        /// </summary>
        /// <returns></returns>
        LogicResult<SignFormatsOutput> SignFormats(Core.Interfaces.ISigner signer = null);
        /// <summary>
        /// Gets the time stamp clients.
        /// </summary>
        /// <returns></returns>
        LogicResult<TsaClientsOutput> TsaClients(Core.Interfaces.ISigner signer = null);

    }
}
