using DorreTor.eDocLib;
using System.Collections.Generic;

namespace OnlineSignerLocal.Core.Interfaces
{
    /// <summary>
    /// Wraps the stateful EDoc container: Open or AddFile set up the contents that Sign,
    /// GetEdocBytes, GetFiles and VerifyAll then work on.
    /// </summary>
    public interface IEdocLibrary
    {
        /// <summary>
        /// Add file to the EDoc container with specific parameters.
        /// </summary>
        /// <param name="file">File content</param>
        /// <param name="fileName">Name of the file</param>
        bool AddFile(byte[] file, string fileName);

        /// <summary>
        /// Returns the serialized current container, including any signatures added by Sign.
        /// </summary>
        byte[] GetEdocBytes();

        /// <summary>
        /// Return the files contained in current EDoc package.
        /// </summary>
        List<SignedFiles> GetFiles();

        /// <summary>
        /// Return the particular EDoc signature by its ID.
        /// </summary>
        /// <param name="sigId">Identifier of the signature</param>
        EdocSignatureSection GetSignature(string sigId);

        /// <summary>
        /// Return the signature(s) contained in current EDoc package.
        /// </summary>
        List<EdocSignatureSection> GetSignatures();

        /// <summary>
        /// Open an EDoc container with specific parameters.
        /// </summary>
        /// <param name="edocFile">EDoc file content bytes</param>
        void Open(byte[] edocFile);

        /// <summary>
        /// Sign an EDoc package.
        /// </summary>
        /// <param name="sigOptions">Sign options for EDoc</param>
        /// <param name="sigProps">Signature properties for EDoc</param>
        /// <param name="timeStampUrl">Service TimeStamp URL</param>
        ActionResult Sign(SignatureOptions sigOptions, SignatureProperties sigProps, string timeStampUrl = null);

        /// <summary>
        /// Verify the signature(s) in the EDoc package.
        /// </summary>
        VerificationResultEDoc VerifyAll();
    }
}
