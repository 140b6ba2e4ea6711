/*
 * Defines three exception types for configuration, data and network failures. Each builds its
 * message by passing a format string and arguments to String.Format, can wrap an inner exception,
 * and has a protected constructor for deserialization.
 */
using System;
using System.Runtime.Serialization;

namespace DorreTor.TsaBase
{
    [Serializable]
    public class TsaConfigurationException : Exception
    {
        /// <summary>
        /// The message is a composite format string, so "{0} missing" with "port" gives "port
        /// missing". A literal brace must be doubled, and a placeholder with no matching argument
        /// makes String.Format throw a FormatException.
        /// </summary>
        public TsaConfigurationException(string message, params Object[] p) : base(String.Format(message,p)) { }
        public TsaConfigurationException(Exception inner, string message, params Object[] p) : base(String.Format(message, p), inner) { }
        /// <summary>
        /// Used when a serialized instance is rebuilt, together with the Serializable attribute.
        /// </summary>
        protected TsaConfigurationException(
          SerializationInfo info,
          StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class TsaDataException : Exception
    {
        public TsaDataException(string message, params Object[] p) : base(String.Format(message, p)) { }
        public TsaDataException(Exception inner, string message, params Object[] p) : base(String.Format(message, p), inner) { }
        protected TsaDataException(
          SerializationInfo info,
          StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class TsaNetworkException : Exception
    {
        public TsaNetworkException(string message, params Object[] p) : base(String.Format(message, p)) { }
        public TsaNetworkException(Exception inner, string message, params Object[] p) : base(String.Format(message, p), inner) { }
        protected TsaNetworkException(
          SerializationInfo info,
          StreamingContext context) : base(info, context) { }
    }
}
