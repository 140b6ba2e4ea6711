/*
 * HTTP status codes for Error, each valued as its standard number.
 */
namespace OnlineSignerLocal.Common.Enums
{
    public enum HttpStatusCodes
    {
        OK = 200,
        VALIDATION = 400,
        UNAUTHORIZED = 401,
        FORBIDDEN = 403,
        INTERNAL = 500,
    }
}
