/*
 * Answers web service calls that lack a company number with an XML fault, using the routing test
 * of a POST or "?wsdl". Other requests render the page normally.
 */
using System;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Web;

namespace Pyramid {
    public class NoCompany : System.Web.UI.Page {
        protected void Page_Load(object sender, EventArgs e) {
            if (Request.HttpMethod == "POST" || Request.Url.Query.ToLower() == "?wsdl") {
                var fault = new Fault("Inget företagsnummer angivet. Ange företagsnumret sist i URL:en, t.ex. http://localhost/pyramid/1 för företag 1.");
                Response.Clear();
                Response.ContentType = "text/xml";
                fault.WriteToResponse(Response.Output, "text/xml");
                // Hides the page's own markup so the fault is the only content sent.
                Visible = false;
            }
        }
    }
}
