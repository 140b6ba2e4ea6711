/*
 * Represents a certificate configuration error whose message is built by string.Format from a
 * format string and arguments.
 */
using System;
using System.Runtime.Serialization;


namespace DorreTor.CertificatesBase
{
    [Serializable]
    public class CertificateConfigurationException : Exception
    {
        //
        // For guidelines regarding the creation of new exception types, see
        //    http://msdn.microsoft.com/library/default.asp?url=/library/en-us/cpgenref/html/cpconerrorraisinghandlingguidelines.asp
        // and
        //    http://msdn.microsoft.com/library/default.asp?url=/library/en-us/dncscol/html/csharp07192001.asp
        //

        public CertificateConfigurationException(string message, params object[] p)
            : base(string.Format(message, p))
        {

        }

        /// <summary>
        /// Formats the message like the first constructor and keeps the causing exception as
        /// InnerException; braces without matching arguments make string.Format throw
        /// FormatException.
        /// </summary>
        public CertificateConfigurationException(Exception inner, string message, params object[] p)
            : base(string.Format(message, p), inner)
        {
        }

        /// <summary>
        /// Lets serialization rebuild the exception, as the Serializable attribute requires.
        /// </summary>
        protected CertificateConfigurationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
