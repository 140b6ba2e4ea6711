/*
 * Base Web API controller: derived controllers turn a LogicResult into an HTTP response through
 * Result, and two GET routes report the assembly version and the full version string.
 */
using OnlineSignerLocal.Host.Helpers;
using OnlineSignerLocal.Model;
using OnlineSignerLocal.Model.Outputs;
using System.Web.Http;

namespace OnlineSignerLocal.Host.Controllers
{
    public class BaseController : ApiController
    {
        public CreateActionResult<TResult> Result<TResult>(LogicResult<TResult> result)
            where TResult : Output => new CreateActionResult<TResult>(result, Request);

        [HttpGet]
        [Route("hostversion")]
        public string HostVersion()
        {
            // Version is null until VersionManager.SetVersion has run, and Program calls that
            // before hosting starts.
            return AssemblyManager.Version.ToString();
        }

        [Route("version")]
        [HttpGet]
        public string Version()
        {
            return VersionManager.GetFullVersion();
        }
    }
}
