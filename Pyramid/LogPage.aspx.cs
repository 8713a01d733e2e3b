/*
 * Page code for a request log kept in a SQL Server Compact database, plus two logging switches.
 * Page_Load deletes the database file when the query is exactly "?delete". On POST it stores the
 * two checkbox states through LogSettings. GetRows streams the newest logged rows as dynamic
 * objects, and GetDescription turns a logged body into a short label: a SOAP fault text, the first
 * element name inside Body, "WSDL", an HTML title, or a fallback word.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Data.SqlServerCe;
using System.Xml;
using System.Dynamic;

namespace Pyramid
{
    public class LogPage : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // Exact match only, so "?delete&x" does nothing. The file path comes from the
            // connection string with |DataDirectory| replaced by the AppDomain's DataDirectory
            // value.
            if (Request.Url.Query == "?delete")
            {
                SqlCeConnectionStringBuilder scs = new SqlCeConnectionStringBuilder(Pyramid.Properties.Settings.Default.ConnectionString);
                string dataSource = scs.DataSource.Replace("|DataDirectory|", AppDomain.CurrentDomain.GetData("DataDirectory").ToString());
                File.Delete(dataSource);
            }
            if (Request.HttpMethod == "POST")
            {
                // Browsers do not post unchecked checkboxes, so a missing field means false. Every
                // POST rewrites both settings, so a form lacking either field turns that switch
                // off.
                LogSettings.Default.EnableLogging = Request.Form["EnableLogging"] != null;
                LogSettings.Default.AlsoLogRequestAndResponseContent = Request.Form["AlsoLogRequestAndResponseContent"] != null;
                LogSettings.Default.Save();
            }
        }

        /// <summary>
        /// This is an iterator, so the connection opens only when enumeration starts and is
        /// disposed when it ends or is abandoned.
        /// </summary>
        protected IEnumerable<ExpandoObject> GetRows(int maxRows)
        {
            using (var conn = new SqlCeConnection(Pyramid.Properties.Settings.Default.ConnectionString))
            {
                try
                {
                    conn.Open();
                }
                catch (SqlCeException e)
                {
                    if (e.NativeError == 25046)
                    {
                        // Database was empty (SQL Server Compact CE bug). We handle this by returning nothing so the empty table is displayed.
                        yield break;
                    }
                    else
                        throw;
                }
                // Sorting by id descending puts the newest rows first. The count is checked before
                // Read, so the reader never moves past the limit; maxRows 0 yields nothing.
                using (var cmd = new SqlCeCommand("select id, timestamp, companynumber, milliseconds, wtstries, contenttype, charset, request, response from log order by id desc", conn))
                using (var reader = cmd.ExecuteReader())
                    for (int i = 0; i < maxRows && reader.Read(); i++)
                    {
                        dynamic row = new ExpandoObject();
                        // Example: id bytes 0A FF give "0A-FF" from BitConverter, and "0AFF" once
                        // the dashes are removed.
                        row.id = BitConverter.ToString(reader.GetSqlBinary(0).Value).Replace("-", "");
                        row.timestamp = reader.GetDateTime(1);
                        row.companynumber = reader.GetInt32(2);
                        row.milliseconds = reader.GetInt32(3);
                        row.wtstries = reader.GetInt32(4);
                        row.contenttype = reader.GetString(5);
                        row.charset = reader.GetString(6);
                        // NULL content becomes an empty array, which GetDescription maps to "".
                        row.requestBytes = reader.IsDBNull(7) ? new byte[0] : reader.GetSqlBinary(7).Value;
                        row.responseBytes = reader.IsDBNull(8) ? new byte[0] : reader.GetSqlBinary(8).Value;
                        yield return row;
                    }
            }
        }

        /// <summary>
        /// The branch is picked by substring, so "application/soap+xml" takes the XML path. charset
        /// must be a name Encoding.GetEncoding accepts; only XmlException is caught.
        /// </summary>
        protected string GetDescription(byte[] bytes, string contentType, string charset)
        {
            if (bytes.Length == 0) return "";

            if (contentType.Contains("xml"))
            {
                try
                {
                    using (var ms = new MemoryStream(bytes))
                    using (var sr = new StreamReader(ms, Encoding.GetEncoding(charset)))
                    using (var xr = XmlReader.Create(sr))
                    {
                        // A root element in the WSDL namespace is labeled "WSDL" at once.
                        // Otherwise the reader moves to Body in the root's own namespace and then
                        // to Body's first child.
                        xr.MoveToContent();
                        string ns = xr.NamespaceURI;
                        if (ns.Trim() == "http://schemas.xmlsoap.org/wsdl/") return "WSDL";
                        xr.ReadToDescendant("Body", ns);
                        xr.Read();
                        xr.MoveToContent();
                        // A first child named Fault is read by SOAP version; any other first child
                        // returns its local name, such as "GetDataResponse".
                        if (xr.LocalName == "Fault")
                            switch (xr.NamespaceURI.Trim().ToLower())
                            {
                                // In SOAP 1.1, faultstring has no namespace, so it is searched for
                                // by name alone. Empty text becomes "Fel".
                                case "http://schemas.xmlsoap.org/soap/envelope/":
                                    if (xr.ReadToDescendant("faultstring"))
                                    {
                                        string s = xr.ReadElementContentAsString();
                                        return s != "" ? s : "Fel";
                                    }
                                    break;
                                // In SOAP 1.2, Reason and Text live in the envelope namespace.
                                case "http://www.w3.org/2003/05/soap-envelope":
                                    xr.ReadToDescendant("Reason", ns);
                                    if (xr.ReadToDescendant("Text", ns))
                                    {
                                        string s = xr.ReadElementContentAsString();
                                        return s != "" ? s : "Fel";
                                    }
                                    break;
                                default:
                                    return "Fel";
                            }
                        else
                            return xr.LocalName != "" ? xr.LocalName : "XML";
                    }
                }
                catch (XmlException)
                {
                }
                // Reached on malformed XML, or on a fault whose text element is missing, because
                // the switch breaks out to here.
                return "Okänt";
            }
            else if (contentType.Contains("html"))
            {
                using (var ms = new MemoryStream(bytes))
                using (var sr = new StreamReader(ms, Encoding.GetEncoding(charset)))
                {
                    // Lines are scanned, ignoring case, for one containing "<html"; if none is
                    // found the result is "Okänt".
                    string line = "";
                    while (!sr.EndOfStream)
                    {
                        line = sr.ReadLine();
                        if (line.ToLower().Contains("<html")) break;
                    }
                    if (!line.ToLower().Contains("<html")) return "Okänt";
                    do
                    {
                        if (line.ToLower().Contains("<title"))
                        {
                            // The title must open and close on one line. For "<title>A &amp;
                            // B</title>", i is 7 and j is 16, which gives "A & B". If the close
                            // tag is on a later line, j is -1, so "HTML" is returned.
                            int i = line.ToLower().IndexOf("<title>") + "<title>".Length;
                            int j = line.ToLower().IndexOf("</title>");
                            return (i < j) ? System.Web.HttpUtility.HtmlDecode(line.Substring(i, j - i)) : "HTML";
                        }
                    } while ((line = sr.ReadLine()) != null);
                    return "HTML";
                }
            }
            else
                return "Okänt";
        }
    }
}
