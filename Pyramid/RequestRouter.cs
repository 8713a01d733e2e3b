/*
 * The static constructor of the routing module registers all URL routes once, under the route
 * table's write lock. Routes are tried in the order added. A numeric company path goes to the web
 * service only for POST or "?wsdl" requests; otherwise the same path falls through to a page. The
 * log viewers and a per-company file service have fixed paths. The company handlers store the
 * number in HttpContext.Items, where LogWriter requires it.
 */
using System;
using System.Web.Routing;
using System.Web;

namespace Pyramid {
    public class RequestRouter : UrlRoutingModule {
        static RequestRouter() {
            using (RouteTable.Routes.GetWriteLock()) {
                // "methodCheck" is not a URL parameter; Route calls RouteToWebService.Match for it
                // because its value is an IRouteConstraint.
                RouteTable.Routes.Add(new Route("{company}", null,
                    new RouteValueDictionary { { "company", @"\d+" }, { "methodCheck", new RouteToWebService() } },
                    new RouteToWebService()
                ));

                RouteTable.Routes.MapPageRoute("NoCompany", "", "~/NoCompany.aspx");
                // This route has no constraints, so any single segment that did not reach the web
                // service, such as "7" on a GET, lands on this page.
                RouteTable.Routes.MapPageRoute("WebServicePage", "{company}", "~/WebServicePage.aspx");

                RouteTable.Routes.Add(new Route("Log/Request", new RouteToRequestLog()));
                RouteTable.Routes.Add(new Route("Log/Response", new RouteToResponseLog()));

                RouteTable.Routes.Add(new Route("{company}/file",
                    null,
                    new RouteValueDictionary { { "company", @"\d+" } },
                    new RouteToFileService()
                ));
            }
        }
    }

    class RouteToWebService : IRouteHandler, IRouteConstraint {
        public IHttpHandler GetHttpHandler(RequestContext requestContext) {
            // The route constraint allows digits only, but a number too large for int throws
            // OverflowException.
            var companyNumber = int.Parse(requestContext.RouteData.Values["company"].ToString());
            requestContext.HttpContext.Items["CompanyNumber"] = companyNumber;
            return new WebService(companyNumber);
        }

        public bool Match(HttpContextBase httpContext, Route route, string parameterName, RouteValueDictionary values, RouteDirection routeDirection) {
            return httpContext.Request.HttpMethod == "POST" || httpContext.Request.Url.Query.ToLower() == "?wsdl";
        }
    }

    class RouteToRequestLog : IRouteHandler {
        public IHttpHandler GetHttpHandler(RequestContext requestContext) {
            return new RequestLog();
        }
    }

    class RouteToResponseLog : IRouteHandler {
        public IHttpHandler GetHttpHandler(RequestContext requestContext) {
            return new ResponseLog();
        }
    }

    class RouteToFileService : IRouteHandler {
        public IHttpHandler GetHttpHandler(RequestContext requestContext) {
            var companyNumber = int.Parse(requestContext.RouteData.Values["company"].ToString());
            requestContext.HttpContext.Items["CompanyNumber"] = companyNumber;
            return new FileService(companyNumber);
        }
    }
}
