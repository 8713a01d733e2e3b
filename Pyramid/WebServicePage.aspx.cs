/*
 * Empty code-behind for the page shown for company paths outside web service calls.
 */
using System;

namespace Pyramid {
    public class WebServicePage : System.Web.UI.Page {
        protected void Page_Load(object sender, EventArgs e) {

        }
    }
}
