using OnlineSignerLocal.Core.Interfaces;
using OnlineSignerLocal.Model;
using OnlineSignerLocal.Model.Inputs;
using OnlineSignerLocal.Model.Outputs;

namespace OnlineSignerLocal.Service.Interfaces.IPadesSignerServices
{
    /// <summary>
    /// PadesSigner Interface
    /// </summary>
    public interface IPadesSignerService
    {
        /// <summary>
        /// PADES Signs the specified input.
        /// </summary>
        /// <param name="input">The input.</param>
        /// <returns></returns>
        LogicResult<PadesSignOutput> Sign(PadesSignInput input, IPadesSigner padesSigner = null);
        /// <summary>
        /// Gets the files.
        /// </summary>
        /// <param name="input">The input.</param>
        /// <returns></returns>
        LogicResult<FilesOutput> GetFiles(PadesFilesInput input, IPadesSigner padesSigner = null);
        /// <summary>
        /// Verifies the specified input.
        /// </summary>
        /// <param name="input">The input.</param>
        /// <returns></returns>
        LogicResult<PadesVerifyOutput> Verify(PadesVerifyInput input, IPadesSigner padesSigner = null);
    }
}
