/*
 * Defines the eDoc operations that the signing logic runs on raw bytes: packing and signing files
 * into a container, listing a container's files, and verifying its signatures.
 */
using OnlineSignerLocal.Model.DTOs;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace OnlineSignerLocal.Core.Interfaces
{
    public interface IEdocManager
    {
        EdocVerificationMappedDto VerifyAll(byte[] bytes);

        SignFilesDto Sign(List<FileDetailDto> files, X509Certificate2 signCertificate, X509Certificate2 authCertificate, string timeStampUrl = null);

        List<FileDetailDto> GetFiles(byte[] bytes);
    }
}
