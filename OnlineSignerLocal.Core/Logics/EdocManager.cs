/*
 * Turns signing, listing and verification requests into calls on one IEdocLibrary and maps the
 * results to DTOs. Each public method first loads the library's container, by Open or by AddFile,
 * and then reads from it. The calls therefore depend on the state held in that one library
 * instance. Signing picks the signature level from whether a timestamp URL is given. Verification
 * passes the library's XML report through JSON to reach the DTO.
 */
using DorreTor.eDocLib;
using System.Collections.Generic;
using System.Linq;
using OnlineSignerLocal.Core.Interfaces;
using System.Security.Cryptography.X509Certificates;
using OnlineSignerLocal.Model.DTOs;
using Newtonsoft.Json;
using System.Xml.Linq;
using OnlineSignerLocal.Common.Helpers;
using System;
using LogManager;
using System.Security.Cryptography;
using OnlineSignerLocal.Common;

namespace OnlineSignerLocal.Core.Logics
{
    ///<inheritdoc cref="IEdocManager"></inheritdoc>
    public class EdocManager : IEdocManager
    {
        const string EDOC_VERIFICATION_ELEMENT = "eDocVerification";
        const string EDOC_EXTENSION = ".edoc";

        readonly IEdocLibrary _edoc;

        /// <summary>
        /// Without an injected library the manager builds its own EdocLibrary and keeps it for all
        /// of its calls.
        /// </summary>
        public EdocManager(IEdocLibrary edoc = null)
        {
            _edoc = edoc ?? new EdocLibrary();
        }

        public SignFilesDto Sign(List<FileDetailDto> files, X509Certificate2 signCertificate, X509Certificate2 authCertificate, string timeStampUrl = null)
        {
            // First throws on an empty list, so at least one file is required. A single file whose
            // name ends in .edoc (a case-sensitive match) is opened as an existing container and
            // signed again. Any other input is added file by file, including two .edoc files.
            var fileDetail = files.First();
            var count = files.Count();
            if (count == 1 && fileDetail.Name.EndsWith(EDOC_EXTENSION))
            {
                _edoc.Open(fileDetail.RawData);
            }
            else
            {
                for (int i = 0; i < count; i++)
                {
                    // A false return for any file stops the loop with an EDocException before
                    // signing.
                    if (!_edoc.AddFile(files[i].RawData, files[i].Name))
                    {
                        throw new EDocException(EDocMessages.Sign_InvalidFile);
                    }
                }
            }
            // Only a null URL selects BES. Any other value selects BEST and is passed on to the
            // library.
            var edocSign = _edoc.Sign(new SignatureOptions
            {
                SigningCertificate = signCertificate,
                TsaCertificate = authCertificate,
                Level = timeStampUrl == null ? SignatureLevel.BES : SignatureLevel.BEST
            }, new SignatureProperties(SignatureType.General), timeStampUrl: timeStampUrl);

            // A Warning status counts as success. The output gets a new GUID-based .edoc name
            // rather than the input name, plus the container bytes as they stand after signing.
            // Any other status throws with the result's text.
            if (edocSign.Status == ActionStatus.Success || edocSign.Status == ActionStatus.Warning)
                return new SignFilesDto
                {
                    Name = Guid.NewGuid() + EDOC_EXTENSION,
                    RawData = _edoc.GetEdocBytes()
                };
            else
                throw new Exception(edocSign.ToString());
        }

        public EdocVerificationMappedDto VerifyAll(byte[] bytes)
        {
            _edoc.Open(bytes);

            // The report's XML is parsed again and only its eDocVerification root is converted.
            // The root is not omitted, so the JSON has eDocVerification as its outer property,
            // which is the shape then deserialized into EdocVerificationRootDto.
            var verificationXMLViaEdoc = _edoc.VerifyAll().ToXml();
            var jsonXML = JsonConvert.SerializeXNode(XDocument.Parse(verificationXMLViaEdoc.InnerXml).Element(EDOC_VERIFICATION_ELEMENT));

            var deserialized = JsonConvert.DeserializeObject<EdocVerificationRootDto>(jsonXML);

            return deserialized.EdocVerification;
        }

        public List<FileDetailDto> GetFiles(byte[] bytes)
        {
            _edoc.Open(bytes);
            // Each contained file becomes a DTO holding its name and bytes, in the order the
            // library returns them.
            return _edoc.GetFiles().Select(item => new FileDetailDto { Name = item.Name, RawData = item.Bytes }).ToList();
        }


        private bool IsAuthenticationCertificate(X509Certificate2 x509Certificate2, string clientAuthenticationPolicyOid, params string[] issuers)
        {
            var result = false;
            if (issuers.Any(item => x509Certificate2.Issuer.Contains(item)))
            {
                x509Certificate2.Extensions.ForEach<X509Extension>(extension =>
                {
                    if (extension.Oid.Value == ConfigHelper.Instance
                        .GetAppSetting(Constants.SectionNames.HostConfiguration, Constants.KeyNames.ExtensionOid))
                    {
                        ((X509EnhancedKeyUsageExtension)extension).EnhancedKeyUsages.ForEach<System.Security.Cryptography.Oid>(usages =>
                        {
                            if (usages.Value == clientAuthenticationPolicyOid)
                                result = true;
                        });
                    }
                });

            }

            return result;
        }

        private void GetSignCertificateSerialNumberByAuthCert(X509Certificate2 authCertificate, out string serialNumberBefore, out string serialNumberAfter)
        {
            var newSerial = authCertificate.SerialNumber.Substring(0, 16);

            long initialSerialHex = Convert.ToInt64(authCertificate.SerialNumber.Substring(17, 11), 16);

            var after = (initialSerialHex + 1).ToString("X");
            var before = (initialSerialHex - 1).ToString("X");

            while (12 - before.Length > 0)
            {
                before = "0" + before;
                after = "0" + after;
            }

            serialNumberAfter = newSerial + after;
            serialNumberBefore = newSerial + before;
        }

    }
}
