/*
 * Runs the eDoc operations for an input model. Signing looks up the certificate pair by the
 * signing certificate's serial number, sets the algorithms and resolves a timestamp URL from
 * settings. It then hands the files to an IEdocManager. Listing and verification pass raw bytes
 * straight through. Results are wrapped in LogicResult; only a missing certificate pair becomes an
 * error, and exceptions from the manager propagate to the caller.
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
    public class EdocSigner : IEdocSigner
    {
        private static EdocSigner _instance = null;
        private static readonly object _lockObject = new object();

        private EdocSigner()
        {
        }

        /// <summary>
        /// One shared instance is created lazily. The outer null check skips the lock once the
        /// instance exists, and the ?? inside the lock stops two threads that both saw null from
        /// creating two.
        /// </summary>
        public static EdocSigner Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lockObject)
                    {
                        return _instance ?? (_instance = new EdocSigner());
                    }
                }
                else
                {
                    return _instance;
                }
            }
        }

        public LogicResult<SignOutput> Sign(EdocSignInput input, IEdocManager edocManager = null, ICertificateHelper certificateHelper = null, IConfigHelper configHelper = null)
        {
            // A new EdocManager builds a new EdocLibrary and EDoc, so this request does not work
            // on a container left from an earlier call.
            edocManager = edocManager ?? new EdocManager();

            certificateHelper = certificateHelper ?? CertificateHelper.Instance;

            var certificatesDto = certificateHelper.ReadCertificatesBySignCertificate(input.SignCertificateSerialNumber);

            // An unknown serial number yields a VALIDATION result instead of an exception.
            if (certificatesDto == null)
                return new LogicResult<SignOutput>
                {
                    Error = new Error
                    {
                        HttpStatusCode = HttpStatusCodes.VALIDATION,
                        StatusCode = StatusCodes.CertificatesNotFound,
                        Message = Resource.CERTNOTFOUND
                    }
                };

            // Sets the digest and signature algorithms that the signing below follows.
            DetermineAlgorithmType(certificatesDto.SignCertificateFromStore);

            // No TSA name means no timestamp URL. For the Default client the setting key is the client
            // name, a space and the auth certificate issuer's simple name, so each issuer can have
            // its own URL; any other name is used directly as the key.
            var timeStampUrl = input.TsaClientName == null
                ? null
                : input.TsaClientName == TsaClients.Default.ToString()
                ? (configHelper ?? ConfigHelper.Instance).GetAppSetting(Constants.SectionNames.HostConfiguration, TsaClients.Default.ToString() + " " + certificatesDto.AuthCertificateFromStore.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, true))
                : (configHelper ?? ConfigHelper.Instance).GetAppSetting(Constants.SectionNames.HostConfiguration, input.TsaClientName);

            // A null timeStampUrl leads EdocManager to a BES signature, any other value to BEST.
            var signFilesDto = edocManager.Sign(input.Files, certificatesDto.SignCertificateFromStore, certificatesDto.AuthCertificateFromStore, timeStampUrl);

            return new LogicResult<SignOutput>
            {
                Output = new SignOutput
                {
                    EdocFile = new Model.DTOs.FileDetailDto
                    {
                        Name = signFilesDto.Name,
                        RawData = signFilesDto.RawData
                    }
                }
            };
        }

        /// <summary>
        /// As in Sign, each call without an injected manager opens the bytes in a newly built
        /// container.
        /// </summary>
        public LogicResult<FilesOutput> GetFiles(EdocFilesInput input, IEdocManager edocManager = null)
        {
            return new LogicResult<Model.Outputs.FilesOutput>
            {
                Output = new Model.Outputs.FilesOutput { Files = (edocManager ?? new EdocManager()).GetFiles(input.RawData) }
            };
        }

        public LogicResult<EdocVerifyOutput> Verify(EdocVerifyInput input, IEdocManager edocManager = null)
        {
            return new LogicResult<Model.Outputs.EdocVerifyOutput>
            {
                Output = new EdocVerifyOutput { Result = (edocManager ?? new EdocManager()).VerifyAll(input.RawData)}
            };
        }
    }
}
