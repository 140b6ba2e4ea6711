/*
 * Three exception types that format their message from a template and arguments with
 * string.Format; two can also wrap an inner exception, and each has the protected constructor used
 * to rebuild it when deserialized.
 */
#region

using System;
using System.Runtime.Serialization;

#endregion

namespace DorreTor.OcspBase
{
    /// <summary>
    ///     Exceptions in OCSP base
    /// </summary>
    [Serializable]
    public class OcspConfigurationException : Exception
    {
        /// <summary>
        /// Literal braces in message must be doubled, and a placeholder beyond the given arguments
        /// throws FormatException instead.
        /// </summary>
        public OcspConfigurationException(string message, params object[] p) : base(string.Format(message, p))
        {
        }

        /// <summary>
        /// Inner comes first because params must be last; it becomes InnerException.
        /// </summary>
        public OcspConfigurationException(Exception inner, string message, params object[] p)
            : base(string.Format(message, p), inner)
        {
        }

        protected OcspConfigurationException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    /// <summary>
    ///     OCSP response does not contain a declared OCSP response data
    /// </summary>
    [Serializable]
    public class OcspDataException : Exception
    {
        public OcspDataException(string message, params object[] p) : base(string.Format(message, p))
        {
        }

        protected OcspDataException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    /// <summary>
    /// Built the same way as OcspConfigurationException, with or without an inner exception.
    /// </summary>
    [Serializable]
    public class OcspNetworkException : Exception
    {
        public OcspNetworkException(string message, params object[] p) : base(string.Format(message, p))
        {
        }

        public OcspNetworkException(Exception inner, string message, params object[] p)
            : base(string.Format(message, p), inner)
        {
        }

        protected OcspNetworkException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
