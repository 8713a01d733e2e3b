/*
 * Carries an error message plus an optional detail text, and renders both as a response body in a
 * format chosen by content type. A fault can be built directly from a message and a detail. It can
 * also be built from any exception: the message then gets socket or SQL CE error codes found
 * anywhere in the inner-exception chain, and the detail holds the full exception text.
 * WriteToResponse writes the same message and detail as a SOAP 1.1 fault, a SOAP 1.2 fault, plain
 * text or a small HTML page.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Web.UI;
using System.Xml;
using System.Data.SqlServerCe;

namespace Pyramid {
    /// <summary>
    /// Servicefel returneras som integrationsfel, alternativt undantas internt fel genom denna klass.
    /// </summary>
    public class Fault : Exception {
        /// <summary>
        /// Optional extra text. When it is null, every output format in WriteToResponse leaves out
        /// its detail part.
        /// </summary>
        public string Detail { get; private set; }

        public Fault(string message, string detail = null) : base(message) {
            Detail = detail;
        }

        /// <summary>
        /// Detail gets ex.ToString(), so it holds the type, message and stack trace of the wrapped
        /// exception and of its inner exceptions.
        /// </summary>
        public Fault(Exception ex) : base(GetMessage(ex)) {
            Detail = ex.ToString();
        }

        /// <summary>
        /// Socket codes take priority: if the chain holds both a SocketException and a
        /// SqlCeException, only the socket codes are added, whatever their order in the chain. The
        /// text before the codes is always the outer exception's message, not the message of the
        /// exception that was found.
        /// </summary>
        private static string GetMessage(Exception ex) {
            SocketException e;
            SqlCeException ce;
            if (ContainsException(ex, out e)) {
                return ex.Message + " SocketErrorCode: " + e.SocketErrorCode + ", NativeErrorCode: " + e.NativeErrorCode;
            }
            else if (ContainsException(ex, out ce)) {
                return ex.Message + " SQL CE NativeError: " + ce.NativeError;
            }
            else {
                return ex.Message;
            }
        }

        /// <summary>
        /// Walks from root through the InnerException links and returns the first, outermost
        /// exception of type T, root itself included. When nothing matches, found is null and the
        /// result is false.
        /// </summary>
        private static bool ContainsException<T>(Exception root, out T found) where T : class {
            for (var e = root; e != null; e = e.InnerException) {
                if (e is T) {
                    found = (e as T);
                    return true;
                }
            }
            found = default(T);
            return false;
        }

        /// <summary>
        /// The content type is lowercased but must otherwise match exactly, so a value with
        /// parameters such as "text/xml; charset=utf-8" reaches the default branch and throws. A
        /// null contentType throws before any branch is chosen.
        /// </summary>
        public void WriteToResponse(TextWriter output, string contentType) {
            switch (contentType.ToLower()) {
                case "text/xml": {
                        // The open elements are not ended explicitly here; disposing the XmlWriter
                        // closes Fault, Body and Envelope in turn.
                        using (var xml = XmlWriter.Create(output)) {
                            var ns = "http://schemas.xmlsoap.org/soap/envelope/";
                            xml.WriteStartElement("soap", "Envelope", ns);
                            xml.WriteStartElement("Body", ns);
                            xml.WriteStartElement("Fault", ns);
                            // faultcode, faultstring and detail are written without a namespace,
                            // unlike Envelope, Body and Fault.
                            xml.WriteElementString("faultcode", "soap:Server");
                            xml.WriteElementString("faultstring", Message);
                            if (Detail != null) xml.WriteElementString("detail", Detail);
                        }
                    }
                    break;
                case "application/soap+xml": {
                        using (var xml = XmlWriter.Create(output)) {
                            var ns = "http://www.w3.org/2003/05/soap-envelope";
                            xml.WriteStartElement("soap", "Envelope", ns);
                            xml.WriteStartElement("Body", ns);
                            xml.WriteStartElement("Fault", ns);
                            // Code/Value and Reason/Text are ended explicitly so that Detail is
                            // written as their sibling inside Fault rather than nested in Reason.
                            xml.WriteStartElement("Code", ns);
                            xml.WriteElementString("Value", ns, "soap:Server");
                            xml.WriteEndElement();
                            xml.WriteStartElement("Reason", ns);
                            xml.WriteStartElement("Text", ns);
                            // The xml:lang attribute marks the reason text as Swedish.
                            xml.WriteAttributeString("xml", "lang", "http://www.w3.org/XML/1998/namespace", "sv");
                            xml.WriteValue(Message);
                            xml.WriteEndElement();
                            xml.WriteEndElement();
                            if (Detail != null) xml.WriteElementString("Detail", ns, Detail);
                        }
                    }
                    break;
                case "text/plain": {
                        // The passed writer itself is disposed here, so the caller cannot write to
                        // it after this branch.
                        using (output) {
                            output.WriteLine(Message);
                            if (Detail != null) {
                                output.WriteLine();
                                output.WriteLine(Detail);
                            }
                        }
                    }
                    break;
                case "text/html": {
                        using(var html=new HtmlTextWriter(output)) {
                            html.WriteFullBeginTag("html");
                            html.WriteFullBeginTag("title");
                            // Message appears as both title and body text, HTML-encoded so that
                            // markup characters in it are shown as text.
                            html.WriteEncodedText(Message);
                            html.WriteEndTag("title");
                            html.WriteFullBeginTag("body");
                            html.WriteEncodedText(Message);
                            if (Detail != null) {
                                html.WriteBreak();
                                html.WriteBreak();
                                html.WriteEncodedText(Detail);
                            }
                            html.WriteEndTag("body");
                            html.WriteEndTag("html");
                        }
                    }
                    break;
                default:
                    // The error for an unknown content type is a plain Exception, not a Fault.
                    throw new Exception("Oväntad ContentType: " + contentType);
            }
        }
    }
}
