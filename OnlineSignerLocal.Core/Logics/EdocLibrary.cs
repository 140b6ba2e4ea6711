/*
 * Wraps one EDoc object from the eDoc library behind IEdocLibrary, so callers can be given another
 * implementation. Every method passes its arguments and result through unchanged. The EDoc is
 * built once per instance, so Open, AddFile, Sign and GetEdocBytes all act on that same object.
 */
using OnlineSignerLocal.Core.Interfaces;
using DorreTor.eDocLib;
using System.Collections.Generic;

namespace OnlineSignerLocal.Core.Logics
{
    public class EdocLibrary : IEdocLibrary
    {
        /// <summary>
        /// Built with an OpenXML file provider; every later call goes to this one object.
        /// </summary>
        private readonly EDoc edoc;

        public EdocLibrary()
        {
            edoc = new EDoc(new OpenXMLFileProvider());
        }

        public bool AddFile(byte[] file, string fileName)
        {
            return edoc.AddFile(file, fileName);
        }

        public byte[] GetEdocBytes()
        {
            return edoc.GetEdocBytes();
        }

        public List<SignedFiles> GetFiles()
        {
            return edoc.GetFiles();
        }

        public List<EdocSignatureSection> GetSignatures()
        {
            return edoc.GetSignatures();
        }

        public void Open(byte[] edocFile)
        {
            edoc.Open(edocFile);
        }

        public ActionResult Sign(SignatureOptions sigOptions, SignatureProperties sigProps, string timeStampUrl = null)
        {
            return edoc.Sign(sigOptions, sigProps, timeStampUrl);
        }

        public VerificationResultEDoc VerifyAll()
        {
            return edoc.VerifyAll();
        }

        public EdocSignatureSection GetSignature(string sigId)
        {
            return edoc.GetSignature(sigId);
        }
    }
}
