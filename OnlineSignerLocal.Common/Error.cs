/*
 * Describes a failure by HTTP status, application status code and message text.
 */
using OnlineSignerLocal.Common.Enums;
using OnlineSignerLocal.Common.Resources;

namespace OnlineSignerLocal.Common
{
    public sealed class Error
    {
        public HttpStatusCodes HttpStatusCode { get; set; }

        public StatusCodes StatusCode { get; set; }

        public string Message { get; set; }
    }
}
