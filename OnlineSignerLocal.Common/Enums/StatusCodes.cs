/*
 * Application result codes carried by Error; zero is Success and the rest name specific outcomes.
 */
namespace OnlineSignerLocal.Common.Enums
{
    public enum StatusCodes
    {
        Success = 0,
        UnknownError = 1,
        InvalidInputArguments = 2,
        SignProcessFailed = 3,
        IsInProcess = 4,
        CertificatesNotFound = 5,
        SignFormatsCaseError = 6,
    }
}
