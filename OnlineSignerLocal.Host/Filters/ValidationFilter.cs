/*
 * Action filter that stops a Web API action before it runs when an argument is missing or model
 * validation failed, answering 400 with a LogicResult whose Error carries the validation codes and
 * a message.
 */
using OnlineSignerLocal.Common;
using OnlineSignerLocal.Common.Enums;
using OnlineSignerLocal.Common.Resources;
using OnlineSignerLocal.Model;
using OnlineSignerLocal.Model.Outputs;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;

namespace OnlineSignerLocal.Host.Filters
{
    public class ValidationFilter : ActionFilterAttribute
    {
        public override void OnActionExecuting(HttpActionContext actionContext)
        {
            Dictionary<string, object> parametrs = actionContext.ActionArguments;

            // A null argument, such as an absent or unreadable body, is checked before model state
            // and gets the generic invalid-arguments text.
            if (parametrs.Any(x => x.Value == null))
            {
                actionContext.Response = actionContext.Request.CreateResponse(HttpStatusCode.BadRequest, new LogicResult<Output>
                {
                    Error = new Error
                    {
                        HttpStatusCode = HttpStatusCodes.VALIDATION,
                        StatusCode = StatusCodes.InvalidInputArguments,
                        Message = Resource.INVALIDARGUMENTS
                    }
                });
            }
            else if (!actionContext.ModelState.IsValid)
            {
                actionContext.Response = actionContext.Request.CreateResponse(HttpStatusCode.BadRequest, new LogicResult<Output>
                {
                    Error = new Error
                    {
                        HttpStatusCode = HttpStatusCodes.VALIDATION,
                        StatusCode = StatusCodes.InvalidInputArguments,
                        Message = string.Join(", ",
                            actionContext.ModelState.Select(keyValuePair =>
                                keyValuePair.Value?.Errors?.FirstOrDefault(x => x.ErrorMessage != string.Empty)
                                    ?.ErrorMessage ?? Resource.INVALIDARGUMENTS))
                    }
                });
            }
        }

    }
}
