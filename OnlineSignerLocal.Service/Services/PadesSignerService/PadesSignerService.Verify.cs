using OnlineSignerLocal.Common.Resources;
using OnlineSignerLocal.Model;
using OnlineSignerLocal.Model.Inputs;
using System;
using LogManager;

namespace OnlineSignerLocal.Service.Services.PadesSignerService
{
    public partial class PadesSignerService
    {
        /// <summary>
        /// Verifies the specified input.
        /// </summary>
        /// <param name="input">The input.</param>
        /// <returns></returns>
        public LogicResult<PadesVerifyOutput> Verify(PadesVerifyInput input, Core.Interfaces.IPadesSigner padesSigner = null)
        {
            try
            {
                // Like container verification, not gated by the busy flag; failures come back as a
                // generic UnknownError result.
                return (padesSigner ?? Core.Logics.PadesSigner.Instance).Verify(input);
            }
            catch (Exception ex)
            {
                LoggerFormat.StoreLogs(ex.ToString(), LogLevel.FATAL);
                return new LogicResult<PadesVerifyOutput>
                {
                    Error = new Common.Error
                    {
                        HttpStatusCode = Common.Enums.HttpStatusCodes.INTERNAL,
                        StatusCode = Common.Enums.StatusCodes.UnknownError,
                        Message = Resource.UNKNOWNERROR
                    }
                };
            }
        }
    }
}
