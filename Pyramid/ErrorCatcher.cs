/*
 * Turns unhandled exceptions from requests served by a WtsClient handler into a Fault written back
 * to the client. Requests with any other handler return at once, leaving the error set for other
 * handlers. Exceptions that are not already a Fault are also written to the Windows Application
 * event log, and the request's handler is swapped for one that does nothing. The status code and
 * content type are set before the Fault is serialized. If that path throws, a plain-text report of
 * both exceptions is written instead, and the server error is cleared.
 */
using System;
using System.Diagnostics;
using System.Web;
using System.Xml.Serialization;

namespace Pyramid
{
    public class ErrorCatcher : IHttpModule
    {
        public void Init(HttpApplication application)
        {
            // Init runs for each HttpApplication instance, so every instance hooks its own Error
            // event.
            application.Error += new EventHandler(this.Error);
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Stands in for the request's handler after remapping, so no other handler writes output.
        /// IsReusable lets one instance serve many requests.
        /// </summary>
        private class DoNothing : IHttpHandler
        {

            public bool IsReusable { get { return true; } }
            public void ProcessRequest(HttpContext context)
            {
            }
        }

        bool ShouldHandleError(HttpContext context)
        {
            return context.Handler is WtsClient;
        }

        private void Error(object sender, EventArgs e)
        {
            HttpApplication application = (HttpApplication)sender;
            try
            {
                if (!ShouldHandleError(application.Context))
                    return;

                Exception ex = application.Server.GetLastError();

                // Faults skip event logging and handler remapping, but both kinds still get the
                // response rewrite below.
                if (!(ex is Fault)) // Treat Faults different
                {
                    try
                    {
                        // Any failure while writing the log entry is swallowed, so it cannot
                        // replace the response being built.
                        using (EventLog eventLog = new System.Diagnostics.EventLog("Application"))
                        {
                            eventLog.Source = "Pyramid";
                            eventLog.WriteEntry("Ett fel inträffade i Pyramid Web Service.\n\n" + ex.Message + "\n\n" + ex.ToString(),
                                EventLogEntryType.Error);
                        }
                    }
                    catch (Exception) { }

                    try
                    {
                        application.Context.RemapHandler(new DoNothing());
                    }
                    catch (InvalidOperationException)
                    {
                        // ignore error if it was thrown because another handler was already mapped
                        // (this can occur because Framework has its own ErrorHandlerModule that
                        // caughts unhandled exceptions too - and it may or may not do it first)
                    }
                }

                application.Response.Clear();
                application.Response.ContentEncoding = application.Request.ContentEncoding;
                // Example: a user agent of "Pyramid/2" gets 200, while a missing user agent is
                // treated as "" and gets 500.
                application.Response.StatusCode = (application.Request.UserAgent ?? "").StartsWith("Pyramid") ? 200 : 500; // HTTP 500 = Internal Server Error
                // An empty type becomes text/xml, the four listed types are kept, and anything
                // else, such as application/json, becomes text/plain before it is passed to
                // WriteToResponse.
                switch (application.Response.ContentType)
                {
                    case "":
                        application.Response.ContentType = "text/xml";
                        break;
                    case "text/xml":
                    case "application/soap+xml":
                    case "text/html":
                    case "text/plain":
                        break;
                    default:
                        application.Response.ContentType = "text/plain";
                        break;
                }
                // A thrown Fault is written as it is; any other exception is wrapped.
                Fault f = ex as Fault ?? new Fault(ex);
                f.WriteToResponse(application.Response.Output, application.Response.ContentType);
            }
            catch (Exception exError)
            {
                // GetLastError is read again here, so the text holds both the original error and
                // the one raised while handling it.
                application.Response.Clear();
                application.Response.ContentType = "text/plain";
                application.Response.Write("Ett fel inträffade.\r\n" + application.Server.GetLastError().ToString() + "\r\n" +
                    "\r\nNär detta fel behandlades uppstod ett nytt fel:\r\n" + exError.ToString());
            }

            // Only reached for handled requests, because the early return above skips it.
            application.Server.ClearError();
        }
    }
}
