/*
 * Route prefix attribute that places controllers under api/v1: e.g. "sign" becomes api/v1/sign,
 * while a null or blank prefix gives api/v1 itself.
 */
using System.Web.Http;

namespace OnlineSignerLocal.Host.Routing
{
    public class ApiVersion1RoutePrefix : RoutePrefixAttribute
    {
        private const string RouteBase = "api/v1";
        private const string PrefixRouteBase = RouteBase + "/";

        public ApiVersion1RoutePrefix(string routePrefix)
            : base(
                string.IsNullOrWhiteSpace(routePrefix) ? RouteBase : string.Concat(PrefixRouteBase, routePrefix)) { }
    }
}
