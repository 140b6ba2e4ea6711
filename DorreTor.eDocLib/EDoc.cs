using System;
using System.Collections.Generic;
using System.Linq;

namespace DorreTor.eDocLib
{
    /// <summary>
    /// One eDoc container between calls: files are added to a new one, or a stored one is opened;
    /// Sign adds a XAdES signature over all its files, VerifyAll checks every signature, and
    /// GetEdocBytes writes the container through its OpenXMLFileProvider.
    /// </summary>
    public class EDoc
    {
        private readonly OpenXMLFileProvider _provider;
        private List<SignedFiles> _files = new List<SignedFiles>();
        private List<EdocSignatureSection> _signatures = new List<EdocSignatureSection>();

        public EDoc(OpenXMLFileProvider provider)
        {
            _provider = provider ?? throw new ArgumentNullException(nameof(provider));
        }

        /// <summary>
        /// Replaces the contents with the stored container's files and signatures; throws
        /// EDocException when the bytes are not a container.
        /// </summary>
        public void Open(byte[] edocFile)
        {
            _provider.Read(edocFile ?? throw new EDocException(EDocMessages.Open_InvalidContainer), out var files, out var signatures);
            try
            {
                _signatures = signatures.Select(signature => new EdocSignatureSection(signature)).ToList();
            }
            catch (Exception ex) when (ex is System.Xml.XmlException || ex is FormatException || ex is System.Security.Cryptography.CryptographicException)
            {
                throw new EDocException(EDocMessages.Open_InvalidContainer, ex);
            }
            _files = files;
        }

        /// <summary>
        /// Adds a file; false, and nothing added, when the name cannot go in (empty, not a single
        /// valid segment, or already used, ignoring case) or the container is already signed,
        /// since its signatures would not cover the new file.
        /// </summary>
        public bool AddFile(byte[] file, string fileName)
        {
            if (file == null || _signatures.Count > 0 || !OpenXMLFileProvider.IsValidFileName(fileName)
                || _files.Any(existing => string.Equals(existing.Name, fileName, StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }
            _files.Add(new SignedFiles { Name = fileName, Bytes = file });
            return true;
        }

        public byte[] GetEdocBytes()
        {
            return _provider.Write(_files, _signatures.Select(signature => signature.Bytes));
        }

        public List<SignedFiles> GetFiles()
        {
            return _files.ToList();
        }

        public List<EdocSignatureSection> GetSignatures()
        {
            return _signatures.ToList();
        }

        /// <summary>
        /// The signature with the given Id, null when there is none.
        /// </summary>
        public EdocSignatureSection GetSignature(string sigId)
        {
            return _signatures.FirstOrDefault(signature => signature.Id == sigId);
        }

        /// <summary>
        /// Adds a signature over all files. Failures (no files, no usable key, no time-stamp URL
        /// for BEST, a refused or unreachable time-stamp server) come back as an Error result and
        /// leave the container as it was.
        /// </summary>
        public ActionResult Sign(SignatureOptions sigOptions, SignatureProperties sigProps, string timeStampUrl = null)
        {
            if (_files.Count == 0)
                return new ActionResult(ActionStatus.Error, EDocMessages.Sign_NoFiles);
            if (!SignatureHelper.HasUsablePrivateKey(sigOptions?.SigningCertificate))
                return new ActionResult(ActionStatus.Error, EDocMessages.Sign_NoPrivateKey);
            if (sigOptions.Level == SignatureLevel.BEST && string.IsNullOrEmpty(timeStampUrl))
                return new ActionResult(ActionStatus.Error, EDocMessages.Sign_NoTimeStampUrl);

            var number = _signatures.Count + 1;
            while (GetSignature("S" + number) != null)
                number++;
            var id = "S" + number;
            try
            {
                _signatures.Add(new EdocSignatureSection(XadesSignature.Create(id, _files, sigOptions, timeStampUrl)));
            }
            catch (Exception ex)
            {
                // The time-stamp client's network failures arrive wrapped in AggregateException.
                return new ActionResult(ActionStatus.Error, ex.GetBaseException().Message);
            }
            return new ActionResult(ActionStatus.Success, $"Signature {id} added ({sigOptions.Level}).");
        }

        public VerificationResultEDoc VerifyAll()
        {
            return new VerificationResultEDoc(_signatures.Select(signature => XadesSignature.Verify(signature, _files)).ToList());
        }
    }
}
