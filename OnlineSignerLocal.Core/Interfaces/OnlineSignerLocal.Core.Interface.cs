/*
 * Declares the contracts for signing, listing and verifying eDoc and Pades documents, and for
 * querying certificates, formats and TSA clients. The signer interfaces take input models and
 * return LogicResult-wrapped outputs. Their managers and helpers are optional parameters that
 * default to null. The manager and library interfaces work instead on raw bytes, DTOs and
 * X509Certificate2 values.
 */
namespace OnlineSignerLocal.Core.Interfaces
{
    /// <summary>
    /// Each operation takes one input model. Because edocManager and the helpers default to null,
    /// callers may leave them out; what a null collaborator means is up to the implementer.
    /// </summary>
    public interface IEdocSigner
    {
        OnlineSignerLocal.Model.LogicResult<OnlineSignerLocal.Model.Outputs.SignOutput> Sign(OnlineSignerLocal.Model.Inputs.EdocSignInput input, IEdocManager edocManager = null, OnlineSignerLocal.Common.Helpers.ICertificateHelper certificateHelper = null, OnlineSignerLocal.Common.Helpers.IConfigHelper configHelper = null);
        OnlineSignerLocal.Model.LogicResult<OnlineSignerLocal.Model.Outputs.FilesOutput> GetFiles(OnlineSignerLocal.Model.Inputs.EdocFilesInput input, IEdocManager edocManager = null);
        OnlineSignerLocal.Model.LogicResult<OnlineSignerLocal.Model.Outputs.EdocVerifyOutput> Verify(OnlineSignerLocal.Model.Inputs.EdocVerifyInput input, IEdocManager edocManager = null);
    }
    public interface IManager
    {
        /// <summary>
        /// The only query here that takes an argument, a certificate serial number as a string; the
        /// other three take none.
        /// </summary>
        System.Collections.Generic.List<string> GetSupportedFormats(string serialNumber);
        System.Collections.Generic.List<OnlineSignerLocal.Model.DTOs.CertificateDto> ReadCertificatesFromStore();
        System.Collections.Generic.List<string> SignFormats();
        System.Collections.Generic.List<string> TsaClients();
    }
    public interface IPadesLibrary
    {
        /// <summary>
        /// Keeps the PDF that GetFiles and VerifyAll work on, as IEdocLibrary.Open does.
        /// </summary>
        void Open(byte[] pdfFile);
        System.Collections.Generic.List<OnlineSignerLocal.Model.DTOs.FileDetailDto> GetFiles();
        /// <summary>
        /// The verification of every signature of the opened PDF, as XML rooted at
        /// padesVerification in the shape of the eDoc verification.
        /// </summary>
        System.Xml.XmlDocument VerifyAll();
        /// <summary>
        /// Signs a single FileDetailDto and needs both a signing and an authentication certificate.
        /// The time-stamp URL may be left out, defaulting to null.
        /// </summary>
        OnlineSignerLocal.Model.DTOs.SignFilesDto Sign(OnlineSignerLocal.Model.DTOs.FileDetailDto file, System.Security.Cryptography.X509Certificates.X509Certificate2 signingCertificate, System.Security.Cryptography.X509Certificates.X509Certificate2 authCertificate, string timeStampUrl = null);
    }
    /// <summary>
    /// Unlike IPadesLibrary, this has no Open step, so VerifyAll and GetFiles receive the PDF bytes
    /// on each call. Sign takes a list of files yet returns one SignFilesDto, and VerifyAll returns
    /// a mapped DTO rather than XML.
    /// </summary>
    public interface IPadesManager
    {
        OnlineSignerLocal.Model.DTOs.PadesVerificationMappedDto VerifyAll(byte[] bytes);
        OnlineSignerLocal.Model.DTOs.SignFilesDto Sign(System.Collections.Generic.List<OnlineSignerLocal.Model.DTOs.FileDetailDto> files, System.Security.Cryptography.X509Certificates.X509Certificate2 signCertificate, System.Security.Cryptography.X509Certificates.X509Certificate2 authCertificate, string timeStampUrl = null);
        System.Collections.Generic.List<OnlineSignerLocal.Model.DTOs.FileDetailDto> GetFiles(byte[] bytes);
    }
    /// <summary>
    /// Follows the same pattern as IEdocSigner over Pades inputs and outputs, with IPadesManager in
    /// place of IEdocManager.
    /// </summary>
    public interface IPadesSigner
    {
        OnlineSignerLocal.Model.LogicResult<OnlineSignerLocal.Model.Outputs.PadesSignOutput> Sign(OnlineSignerLocal.Model.Inputs.PadesSignInput input, IPadesManager padesManager = null, OnlineSignerLocal.Common.Helpers.ICertificateHelper certificateHelper = null, OnlineSignerLocal.Common.Helpers.IConfigHelper configHelper = null);
        OnlineSignerLocal.Model.LogicResult<OnlineSignerLocal.Model.Outputs.FilesOutput> GetFiles(OnlineSignerLocal.Model.Inputs.PadesFilesInput input, IPadesManager padesManager = null);
        OnlineSignerLocal.Model.LogicResult<OnlineSignerLocal.Model.Inputs.PadesVerifyOutput> Verify(OnlineSignerLocal.Model.Inputs.PadesVerifyInput input, IPadesManager padesManager = null);
    }
    /// <summary>
    /// Wraps the four IManager queries in LogicResult outputs, with the optional collaborator
    /// parameter named Manager.
    /// </summary>
    public interface ISigner
    {
        OnlineSignerLocal.Model.LogicResult<OnlineSignerLocal.Model.Outputs.SignFormatsOutput> GetSupportedFormats(OnlineSignerLocal.Model.Inputs.SignFormatsInput input, IManager Manager = null);
        OnlineSignerLocal.Model.LogicResult<OnlineSignerLocal.Model.Outputs.ReadCertificatesFromStoreOutput> ReadCertificatesFromStore(IManager Manager = null);
        OnlineSignerLocal.Model.LogicResult<OnlineSignerLocal.Model.Outputs.SignFormatsOutput> SignFormats(IManager Manager = null);
        OnlineSignerLocal.Model.LogicResult<OnlineSignerLocal.Model.Outputs.TsaClientsOutput> TsaClients(IManager Manager = null);
    }
}
