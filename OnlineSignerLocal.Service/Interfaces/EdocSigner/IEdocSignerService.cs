using OnlineSignerLocal.Core.Interfaces;
using OnlineSignerLocal.Model;
using OnlineSignerLocal.Model.Inputs;
using OnlineSignerLocal.Model.Outputs;


namespace OnlineSignerLocal.Service.Interfaces.EdocSigner
{
    /// <summary>
    /// Edoc Signer Interface
    /// </summary>
    public interface IEdocSignerService
    {
        /// <summary>
        /// Edocs the sign.
        /// </summary>
        /// <param name="input">The input.</param>
        /// <returns></returns>
        LogicResult<SignOutput> Sign(EdocSignInput input, IEdocSigner edocSigner = null);
        /// <summary>
        /// Gets the files.
        /// </summary>
        /// <param name="input">The input.</param>
        /// <returns></returns>
        LogicResult<FilesOutput> GetFiles(EdocFilesInput input, IEdocSigner edocSigner = null);
        /// <summary>
        /// Verifies the specified input.
        /// </summary>
        /// <param name="input">The input.</param>
        /// <returns></returns>
        LogicResult<EdocVerifyOutput> Verify(EdocVerifyInput input, IEdocSigner edocSigner = null);
    }
}
