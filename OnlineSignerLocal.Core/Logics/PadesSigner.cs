/*
 * Serves PAdES requests through one shared instance. Sign looks up the signing and authentication
 * certificates by serial number, sets the algorithm, picks a time-stamp URL from config and hands
 * the files to a PadesManager. GetFiles and Verify pass the raw bytes straight to a manager. The
 * instance holds no per-request state; each method takes its collaborators as optional arguments.
 */
using OnlineSignerLocal.Common;
using OnlineSignerLocal.Common.Enums;
using OnlineSignerLocal.Common.Helpers;
using OnlineSignerLocal.Common.Models;
using OnlineSignerLocal.Common.Resources;
using OnlineSignerLocal.Core.Interfaces;
using OnlineSignerLocal.Model;
using OnlineSignerLocal.Model.Inputs;
using OnlineSignerLocal.Model.Outputs;
using static AlgorithmManagerLayer.AlgorithmManager;

namespace OnlineSignerLocal.Core.Logics
{
    /// <summary>
    /// Process-wide singleton mirroring EdocSigner, but it produces a signed PDF.
    /// </summary>
    public class PadesSigner : IPadesSigner
    {
        /// <summary>
        /// Created lazily by Instance and never replaced; the private constructor means this class
        /// makes no other instance.
        /// </summary>
        private static PadesSigner _instance = null;
        private static readonly object _lockObject = new object();

        private PadesSigner()
        {
        }

        public static PadesSigner Instance
        {
            get
            {
                // Double-checked locking: the ?? inside the lock stops two threads from each
                // creating an instance.
                if (_instance == null)
                {
                    lock (_lockObject)
                    {
                        return _instance ?? (_instance = new PadesSigner());
                    }
                }
                else
                {
                    return _instance;
                }
            }
        }

        /// <summary>
        /// The certificate and config helpers fall back to their shared instances when not
        /// supplied, so a caller can substitute its own.
        /// </summary>
        public LogicResult<PadesSignOutput> Sign(PadesSignInput input, IPadesManager padesManager = null, ICertificateHelper certificateHelper = null, IConfigHelper configHelper = null)
        {
            // A new manager, and with it a new PadesLibrary, per call keeps one request's opened
            // PDF from reaching another.
            padesManager = padesManager ?? new PadesManager();

            certificateHelper = certificateHelper ?? CertificateHelper.Instance;

            // The sign certificate serial selects both certificates: the signing one, and the
            // matching authentication one, which goes to the time-stamp client.
            var certificatesDto = certificateHelper.ReadCertificatesBySignCertificate(input.SignCertificateSerialNumber);

            // An unknown serial returns a VALIDATION error with no Output, before any algorithm or
            // signing work.
            if (certificatesDto == null)
                return new LogicResult<PadesSignOutput>
                {
                    Error = new Error
                    {
                        HttpStatusCode = HttpStatusCodes.VALIDATION,
                        StatusCode = StatusCodes.CertificatesNotFound,
                        Message = Resource.CERTNOTFOUND
                    }
                };

            // Sets the algorithm that the time-stamp imprint below follows.
            DetermineAlgorithmType(certificatesDto.SignCertificateFromStore);

            // The timestamp URL lookup is the same as in EdocSigner: null without a TSA name, and
            // a per-issuer key for the Default client.
            var timeStampUrl = input.TsaClientName == null
                ? null
                : input.TsaClientName == TsaClients.Default.ToString()
                ? (configHelper ?? ConfigHelper.Instance).GetAppSetting(Constants.SectionNames.HostConfiguration, TsaClients.Default.ToString() + " " + certificatesDto.AuthCertificateFromStore.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, true))
                : (configHelper ?? ConfigHelper.Instance).GetAppSetting(Constants.SectionNames.HostConfiguration, input.TsaClientName);

            // The returned name and bytes come from the library's signed PDF, so the name ends in
            // .pdf.
            var signFilesDto = padesManager.Sign(input.Files, certificatesDto.SignCertificateFromStore, certificatesDto.AuthCertificateFromStore, timeStampUrl);

            // Success carries only Output; Error stays unset.
            return new LogicResult<PadesSignOutput>
            {
                Output = new PadesSignOutput
                {
                    PadesFile = new Model.DTOs.FileDetailDto
                    {
                        Name = signFilesDto.Name,
                        RawData = signFilesDto.RawData
                    }
                }
            };
        }

        /// <summary>
        /// The files of a PAdES document are the signed PDF itself.
        /// </summary>
        public LogicResult<FilesOutput> GetFiles(PadesFilesInput input, IPadesManager padesManager = null)
        {
            return new LogicResult<Model.Outputs.FilesOutput>
            {
                Output = new Model.Outputs.FilesOutput { Files = (padesManager ?? new PadesManager()).GetFiles(input.RawData) }
            };
        }

        /// <summary>
        /// Verification runs on a fresh manager unless one is given, and the result is the mapped
        /// DTO built from the library's XML report.
        /// </summary>
        public LogicResult<PadesVerifyOutput> Verify(PadesVerifyInput input, IPadesManager padesManager = null)
        {
            return new LogicResult<PadesVerifyOutput>
            {
                Output = new PadesVerifyOutput { Result = (padesManager ?? new PadesManager()).VerifyAll(input.RawData) }
            };
        }
    }
}
