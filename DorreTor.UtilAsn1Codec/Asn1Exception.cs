using System;
using System.Runtime.Serialization;

namespace DorreTor.UtilAsn1Codec
{
    /// <summary>
    /// ASN.1-related exceptions
    /// </summary>
    [Serializable]
    public class Asn1Exception : Exception
    {
        /// <summary>
        /// Initialize instance
        /// </summary>
        /// <param name="message">exception message format</param>
        /// <param name="p">parameters for message format</param>
        public Asn1Exception(string message, params object[] p) : base(string.Format(message, p)) { }

        /// <summary>
        /// Deserialization constructor
        /// </summary>
        /// <param name="info">serialization info object</param>
        /// <param name="context">serialization context object</param>
        protected Asn1Exception(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
