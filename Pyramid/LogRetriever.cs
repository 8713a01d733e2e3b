/*
 * Serves stored log rows back over HTTP. Each handler turns the hex "id" query value into the
 * row's id bytes, then reads one binary column plus the stored content type and charset from the
 * SQL Server Compact log table. It writes those bytes as the response. RequestLog and ResponseLog
 * differ only in which column they read and which content type they send.
 */
using System.Data.SqlServerCe;
using System.Globalization;
using System.Text;
using System.Web;

namespace Pyramid {
    public class LogRetriever {
        protected byte[] GetBytes(string column, byte[] id, out string contenttype, out string charset) {
            using (var connection = new SqlCeConnection(Properties.Settings.Default.ConnectionString)) {
                connection.Open();
                // The requested column sits at ordinal 2, after contenttype and charset, and the
                // reads below depend on that order.
                using (var command = new SqlCeCommand("select contenttype, charset, " + column + " from log where id=@id", connection)) {
                    command.Parameters.AddWithValue("@id", id);
                    using (var reader = command.ExecuteReader()) {
                        // A missing row ends the request with HTTP status 404 instead of an empty
                        // body.
                        if (!reader.Read()) throw new HttpException(404, "Loggposten finns inte.");
                        contenttype = reader.GetString(0);
                        charset = reader.GetString(1);
                        var value = reader.GetSqlBinary(2);
                        // A row logged without content holds NULL here, so the caller gets an
                        // empty array.
                        return value.IsNull ? new byte[0] : value.Value;
                    }
                }
            }
        }

        /// <summary>
        /// Reads two hex digits per byte, e.g. "0A1B" gives {0x0A, 0x1B}; an odd trailing digit is
        /// ignored and a non-hex pair throws FormatException.
        /// </summary>
        protected byte[] HexToByteArray(string hex) {
            var binary = new byte[hex.Length / 2];
            for (int i = 0; i < binary.Length; i++) {
                binary[i] = byte.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber);
            }
            return binary;
        }
    }

    public class RequestLog : LogRetriever, IHttpHandler {
        public bool IsReusable {
            get { return true; }
        }

        public void ProcessRequest(HttpContext context) {
            var id = HexToByteArray(context.Request.QueryString["id"]);
            string contenttype, charset;
            context.Response.BinaryWrite(GetBytes("request", id, out contenttype, out charset));
            // The request column holds what the client sent, while the stored content type belongs
            // to the response, so text/xml is sent instead.
            context.Response.ContentType = "text/xml";
            context.Response.Charset = charset;
        }
    }

    public class ResponseLog : LogRetriever, IHttpHandler {
        public bool IsReusable {
            get { return true; }
        }

        public void ProcessRequest(HttpContext context) {
            var id = HexToByteArray(context.Request.QueryString["id"]);
            string contenttype, charset;
            context.Response.BinaryWrite(GetBytes("response", id, out contenttype, out charset));
            context.Response.ContentType = contenttype;
            context.Response.Charset = charset;
        }
    }
}
