namespace DorreTor.TsaBase
{
	/// <summary>
	/// Specifies a response to TSA request
	/// Defined by RFC 3161
	/// </summary>
	public enum TsaResponseType : int
	{
		Granted = 0,
		/// <summary>
		/// Implicit values 1 to 4 must match the RFC status codes; keep order.
		/// </summary>
		GrantedWithMods,
		Rejection,
		Waiting,
		RevocationWarning,
	}
}
