/*
 * Limits the call log to configured client addresses. As an HTTP module it hooks the authorization
 * stage of every request. When the executing path contains /log and the caller is not among the
 * addresses resolved from AllowAccessToLog, it writes a short HTML refusal page and ends the
 * request. That page also lists any DNS lookup errors.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Web;

namespace Pyramid
{
    public class LogAuthorize : IHttpModule
    {
        public void Init(HttpApplication application)
        {
            application.AuthorizeRequest += new 
            EventHandler(this.AuthorizeRequest);
        }
        public void Dispose() { }
        private void AuthorizeRequest(Object sender, 
        EventArgs e)
        {
            HttpApplication application
            = (HttpApplication)sender;
            HttpRequest request = application.Request;
            List<string> lookupErrors;
            // The match is a case-insensitive substring test on the path without query, so any
            // path containing "/log", such as one ending in "/Logs", is covered.
            if (request.CurrentExecutionFilePath.ToLower().Contains("/log") && !IsAllowedToAccessLog(request.UserHostAddress, out lookupErrors)) // anropsloggen. exekveringsadressen: subapplikationens url utan query
            {
                application.Response.ContentType = "text/html";
                application.Response.Write("<html><head><title></title></head><body><div><i>Anropsloggen visas inte för denna anropsadress. Inställning av vilka adresser som ska se anropsloggen görs i web.config.</i></div>");
                foreach (string message in lookupErrors)
                    application.Response.Write("<div style='color: red;'>" + HttpContext.Current.Server.HtmlEncode(message) + "</div>");
                application.Response.Write("</body></html>");
                // CompleteRequest skips the rest of the pipeline, so a refused caller never
                // reaches the log handler.
                application.CompleteRequest();
            }
        }

        /// <summary>
        /// Each configured entry, host name or literal address, is resolved through DNS and
        /// compared with the caller's address. The first match returns true at once, even if
        /// earlier entries failed to resolve. A caller address that does not parse returns false
        /// with an empty error list.
        /// </summary>
        private bool IsAllowedToAccessLog(string userHostAddress, out List<string> lookupErrors)
        {
            lookupErrors = new List<string>();
            IPAddress ipAddress;
            if (IPAddress.TryParse(userHostAddress, out ipAddress))
                foreach (string hostNameOrAddress in Properties.Settings.Default.AllowAccessToLog)
                    try
                    {
                        foreach (IPAddress hostAddress in Dns.GetHostAddresses(hostNameOrAddress))
                            if (ipAddress.Equals(hostAddress))
                                return true;
                    }
                    catch (Exception e)
                    {
                        // A failing entry is recorded and the loop goes on to the next one, so one
                        // misspelled name does not stop later entries from matching.
                        string lookupError = "Kan inte slå upp värdnamnet '" + hostNameOrAddress + "' i DNS. Kontrollera att namnet är rättstavat i Web.config. (";
                        // For socket errors the error codes are added to the text ahead of the
                        // exception message.
                        if (e is SocketException)
                            lookupError += ((SocketException)e).SocketErrorCode + "/" + ((SocketException)e).NativeErrorCode + ": ";
                        lookupError += e.Message + ")";
                        lookupErrors.Add(lookupError);
                    }
            return false;
        }
    }
}
