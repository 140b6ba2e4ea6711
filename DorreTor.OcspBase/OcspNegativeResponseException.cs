using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace DorreTor.OcspBase
{
	/// <summary>
	/// This ocsp document reports a failure (exception).
	/// </summary>
	[Serializable]
	public class OcspNegativeResponseException:Exception, ISerializable
	{
		private OcspResponseType m_ResponseType;
		/// <summary>
		/// Response type (status code) of an OCSP response document.
		/// </summary>
		public OcspResponseType ResponseType
		{
			get { return m_ResponseType; }
		}
		/// <summary>
		/// Construct Ocsp negative response exception.
		/// </summary>
		/// <param name="status">The status.</param>
		/// <param name="message">The message.</param>
		/// <param name="p">The p.</param>
		public OcspNegativeResponseException(OcspResponseType status, string message, params object[] p):
			base(string.Format(message, p))
		{
			// By now the message has been formatted with p, and any braces in it must be valid
			// placeholders for p or string.Format throws first.
			m_ResponseType=status;
		}

		/// <summary>
		/// Construct Ocsp negative response exception.
		/// </summary>
		/// <param name="info">SerializationInfo with serialized data</param>
		/// <param name="context">StreamingContext to use to deserialize</param>
		[SecurityPermission(SecurityAction.LinkDemand, SerializationFormatter=true)]
		protected OcspNegativeResponseException(SerializationInfo info, StreamingContext context):
			base(info, context)
		{
			m_ResponseType=(OcspResponseType)info.GetInt32("ResponseType");
		}

		/// <summary>
		/// Populates a SerializationInfo with the data needed to serialize the exception.
		/// </summary>
		/// <param name="info">SerializationInfo to populate with data</param>
		/// <param name="context">StreamingContext to use to deserialize</param>
		[SecurityPermission(SecurityAction.LinkDemand, SerializationFormatter=true)]
		void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
		{
			// The base data (message, stack trace and so on) must be written too, because the base
			// deserializing constructor expects it.
			base.GetObjectData(info, context);
			// Stored as the enum's integer value under the key the deserializing constructor
			// reads, so renaming the key or renumbering OcspResponseType breaks round-tripping.
			info.AddValue("ResponseType", (int)m_ResponseType);
		}
	}
}
