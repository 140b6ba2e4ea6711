using System;

namespace DorreTor.TsaBase
{
	/// <summary>
	/// Timestamp server failure.
	/// Defined by RFC 3161
	/// </summary>
	[Flags]
	public enum TsaFailureType
	{
		/// <summary>
		/// Each shift equals the RFC's PKIFailureInfo bit number; flags may combine.
		/// </summary>
		BadAlgorithm = 1 << 0,
		BadRequest = 1 << 2,
		BadDataFormat = 1 << 5,
		TimeNotAvailable = 1 << 14,
		UnacceptedPolicy = 1 << 15,
		UnacceptedExtension = 1 << 16,
		AdditionalInfoNotAvailable = 1 << 17,
		SystemFailure = 1 << 25
	}
}
