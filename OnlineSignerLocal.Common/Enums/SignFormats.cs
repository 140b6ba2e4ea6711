/*
 * Signature formats Edoc and Pades, with Edoc as the zero default.
 */
namespace OnlineSignerLocal.Common.Enums
{
    public enum SignFormats
    {
        Edoc = 0,
        Pades = 1
    };
}
