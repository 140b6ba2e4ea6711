/*
 * Gives PAdES the same operations as the eDoc manager, over an IPadesLibrary. GetFiles and
 * VerifyAll open the bytes in the library and read from it. Sign passes one file and both
 * certificates straight to the library and copies the returned name and bytes into the result.
 */
using Newtonsoft.Json;
using OnlineSignerLocal.Core.Interfaces;
using OnlineSignerLocal.Model.DTOs;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;

namespace OnlineSignerLocal.Core.Logics
{
    public class PadesManager : IPadesManager
    {
        const string PADES_EXTENSION = ".pades";
        const string PADES_VERIFICATION_ELEMENT = "padesVerification";

        readonly IPadesLibrary _pades;

        public PadesManager(IPadesLibrary pades = null)
        {
            _pades = pades ?? new PadesLibrary();
        }

        public List<FileDetailDto> GetFiles(byte[] bytes)
        {
            _pades.Open(bytes);
            return _pades.GetFiles().Select(item => new FileDetailDto { Name = item.Name, RawData = item.RawData }).ToList();
        }

        public SignFilesDto Sign(List<FileDetailDto> files, X509Certificate2 signCertificate, X509Certificate2 authCertificate, string timeStampUrl = null)
        {
            // Only the first file is signed and any others in the list are ignored. An empty list
            // makes First throw.
            var fileDetail = files.First();
            var result = _pades.Sign(fileDetail, signCertificate, authCertificate, timeStampUrl);

            return new SignFilesDto
            {
                Name = result.Name,
                RawData = result.RawData
            };
        }

        public PadesVerificationMappedDto VerifyAll(byte[] bytes)
        {
            _pades.Open(bytes);

            // As for eDoc, the verification XML becomes JSON; without its root element it binds
            // to the verification DTO, which converts to the mapped PAdES result.
            var jsonXML = JsonConvert.SerializeXNode(XDocument.Parse(_pades.VerifyAll().InnerXml).Element(PADES_VERIFICATION_ELEMENT), Formatting.None, true);

            return JsonConvert.DeserializeObject<EdocVerificationDto>(jsonXML);
        }
    }
}
