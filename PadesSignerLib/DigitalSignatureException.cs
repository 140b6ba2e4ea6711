using System;

namespace PadesSignerLib
{	
/// <summary>
/// Carries a numeric code from the ERROR_ constants below. The message is given the code in hex, so
/// code 0x68 reads "... Error n. 68".
/// </summary>
public class DigitalSignatureException : Exception {
	
	//.......... error codes .................................................
	
	/// <summary>
	/// No slots were found (no cryptographic devices present).
	/// </summary>
	public const int ERROR_NO_SLOTS_FOUND        = 0x0060;
	
	/// <summary>
	/// Invalid slot index.
	/// </summary>
	public const int ERROR_INVALID_SLOT_INDEX    = 0x0061;
	
	/// <summary>
	/// No token inserted.
	/// </summary>
	public const int ERROR_NO_TOKEN_INSERTED     = 0x0062;
	
	/// <summary>
	/// Operation cancelled.
	/// </summary>
	public const int ERROR_CANCELLED             = 0x0063;
	
	/// <summary>
	/// Certificate was not found.
	/// </summary>
	public const int ERROR_CERTIFICATE_NOT_FOUND = 0x0064;
	
	/// <summary>
	/// Private key was not found.
	/// </summary>
	public const int ERROR_PRIVATE_KEY_NOT_FOUND = 0x0065;

    /// <summary>
    /// Invalid CMS data. Check exception message for details.
    /// </summary>
    public const int ERROR_INVALID_CMS = 0x0066;

    /// <summary>
    /// No matching ATR found.
    /// </summary>
    public const int ERROR_NO_MATCHING_ATR_FOUND = 0x0067;

    /// <summary>
    /// The signature is detached.
    /// </summary>
    public const int ERROR_DETACHED_SIGNATURE = 0x0068;

    /// <summary>
    /// The signature is not detached.
    /// </summary>
    public const int ERROR_NODETACHED_SIGNATURE = 0x0069;

    /// <summary>
    /// Bad timestamp token.
    /// </summary>
    public const int ERROR_BAD_TIMESTAMP_TOKEN = 0x006A;

    /// <summary>
    /// Certificate is expired.
    /// </summary>
    public const int ERROR_CERTIFICATE_EXPIRED = 0x006B;

    /// <summary>
    /// Certificate exception.
    /// </summary>
    public const int ERROR_CERTIFICATE_EXCEPTION = 0x006C;

	private int errorCode;
	public DigitalSignatureException(int errorCode,string message):base(message + " Error n. " + errorCode.ToString("X")){
		this.errorCode = errorCode;
	}

	public DigitalSignatureException(int errorCode):base("Error n. " + errorCode.ToString("X")) {
		this.errorCode = errorCode;
	}

	/// <summary>
	/// The code is stored as int and widened to long here.
	/// </summary>
	public long ErrorCode {
		get {	
			return errorCode;
		}
	}
    
	/// <summary>
	/// The meaning string of the error.
	/// </summary>		
	public string ErrorString {
		get {
			System.Type m_type = this.GetType();
			// Reflection over public static members finds the constant whose value equals
			// errorCode. The name of that constant, minus the ERROR_ prefix, becomes the text. For
			// 0x0068 the result is "DETACHED_SIGNATURE".
			System.Reflection.MemberInfo[] minfo = m_type.GetMembers(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
			foreach (System.Reflection.MemberInfo m in minfo) 
			{
				try 
				{
					string tstring = m.Name.Replace("get_","");
					// Members that are not int fields make InvokeMember throw or fail the cast.
					// The empty catch skips them, so only the constants can match.
					int tres = (int)m_type.InvokeMember(tstring,System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.GetField,null,null,null);
					if(errorCode == tres) 
					{
                        // This assumes every matching public static int is named with the ERROR_
                        // prefix. A shorter name would make Substring throw inside the try, and
                        // that member would be skipped.
                        return tstring.Substring("ERROR_".Length);
					}
				} 
				catch (Exception) 
				{
				}
			}
            // Codes that match no constant fall back to the Windows system message for the same
            // number. The "Unknown" text is used only when that message is empty.
            string wmessage = new System.ComponentModel.Win32Exception(errorCode).Message;
            if (wmessage.Equals(""))
                return "Unknown - 0x" + string.Format("{0:X}", errorCode);
            else
                return wmessage;
		}
	}

    /// <summary>
    /// Builds a throwaway exception only to reuse the ErrorString lookup.
    /// </summary>
    public static string GetErrorString(int nErr)
    {
        return new DigitalSignatureException(nErr).ErrorString;
    }
}
}
