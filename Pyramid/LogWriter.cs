/*
 * Records the timing of web service calls into a SQL Server Compact table, and optionally their
 * raw request and response bodies. At BeginRequest the module starts a stopwatch and, when content
 * logging is on, puts a tee stream into the response filter chain; both are kept in
 * HttpContext.Items. At LogRequest it stops the watch and inserts one row, but only if a route
 * handler has put "CompanyNumber" into Items. A missing or wrongly formatted database file is
 * recreated during the write, and the table is created on first open.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Web;
using System.Data.SqlServerCe;

namespace Pyramid {
    public class LogWriter : IHttpModule {
        public void Init(HttpApplication application) {
            application.BeginRequest += BeginRequest;
            application.LogRequest += LogRequest;
        }

        public void Dispose() { }

        private bool ShouldLog(HttpContext context) {
            // This is the same test the router uses to pick the web service: a POST, or a query
            // string equal to "?wsdl" in any case, so "?WSDL" counts but "?wsdl&x" does not.
            return LogSettings.Default.EnableLogging && (context.Request.HttpMethod == "POST" || context.Request.Url.Query.ToLower() == "?wsdl");
        }

        private void BeginRequest(object sender, EventArgs e) {
            var app = (HttpApplication)sender;
            if (ShouldLog(app.Context)) {
                var watch = new Stopwatch();
                watch.Start();
                // Kept in Items so LogRequest, which runs on a later pipeline event of the same
                // request, can read it back.
                app.Context.Items["Stopwatch"] = watch;
                if (LogSettings.Default.AlsoLogRequestAndResponseContent) {
                    // Installed here, before any handler writes, so every byte of the response
                    // passes through the recorder.
                    app.Context.Items["ResponseRecorder"] = new ResponseRecorder(app.Response);
                }
            }
        }

        public void LogRequest(object sender, EventArgs e) {
            var app = (HttpApplication)sender;
            // Only the company route handlers set CompanyNumber, so requests such as a POST to the
            // bare root are not logged.
            if (ShouldLog(app.Context) && app.Context.Items["CompanyNumber"] != null && app.Context.Items["Stopwatch"] != null) {
                try {
                    LogToDatabase(app);
                }
                catch (SqlCeException ex) {
                    if (ex.NativeError != 25104) throw; // if the log database file has the wrong format, delete it and create a new one
                    var connectionStringBuilder = new SqlCeConnectionStringBuilder(Properties.Settings.Default.ConnectionString);
                    // Resolves the |DataDirectory| placeholder to the real folder so the file can
                    // be deleted by path.
                    var filePath = connectionStringBuilder.DataSource.Replace("|DataDirectory|", AppDomain.CurrentDomain.GetData("DataDirectory").ToString());
                    File.Delete(filePath);
                    // The retry finds no file, so LogToDatabase takes its create-database branch;
                    // any error on this second attempt propagates.
                    LogToDatabase(app);
                }
            }
        }

        private void LogToDatabase(HttpApplication app) {
            int companyNumber = (int)app.Context.Items["CompanyNumber"];
            ((Stopwatch)app.Context.Items["Stopwatch"]).Stop();
            // Elapsed time is cast to int milliseconds to fit the int column.
            int milliseconds = (int)((Stopwatch)app.Context.Items["Stopwatch"]).ElapsedMilliseconds;
            // Requests that never set WtsTries are logged with 0.
            int wtsTries = (int)(app.Context.Items["WtsTries"] ?? 0);
            using (var connection = new SqlCeConnection(Properties.Settings.Default.ConnectionString)) {
                try {
                    connection.Open();
                }
                catch (SqlCeException ex) {
                    if (ex.NativeError != 25046) throw; // if log database file not present, create it
                    using (var engine = new SqlCeEngine(connection.ConnectionString)) {
                        engine.CreateDatabase();
                    }
                    connection.Open();
                    // id is a rowversion, so the database gives each row a unique binary value;
                    // RequestLog and ResponseLog look rows up by this value, passed as hex.
                    using (var createTable = new SqlCeCommand("create table log (id rowversion primary key, timestamp datetime, companynumber int, milliseconds int, wtstries int, contenttype ntext, charset ntext, request image, response image)", connection)) {
                        createTable.ExecuteNonQuery();
                    }
                }
                using (var insertLog = new SqlCeCommand("insert into log(timestamp, companynumber, milliseconds, wtstries, contenttype, charset) values (@timestamp, @companynumber, @milliseconds, @wtstries, @contenttype, @charset)", connection)) {
                    insertLog.Parameters.AddWithValue("@timestamp", app.Context.Timestamp);
                    insertLog.Parameters.AddWithValue("@companynumber", companyNumber);
                    insertLog.Parameters.AddWithValue("@milliseconds", milliseconds);
                    insertLog.Parameters.AddWithValue("@wtstries", wtsTries);
                    insertLog.Parameters.AddWithValue("@contenttype", app.Response.ContentType);
                    insertLog.Parameters.AddWithValue("@charset", app.Response.Charset);
                    // Both the setting and a recorder from BeginRequest are needed; without them
                    // only the metadata columns are filled.
                    if (LogSettings.Default.AlsoLogRequestAndResponseContent && app.Context.Items["ResponseRecorder"] != null) {
                        // The parameters added above stay bound; only the command text grows to
                        // take the two content columns.
                        insertLog.CommandText = "insert into log(timestamp, companynumber, milliseconds, wtstries, contenttype, charset, request, response) values (@timestamp, @companynumber, @milliseconds, @wtstries, @contenttype, @charset, @request, @response)";
                        var request = new byte[app.Request.InputStream.Length];
                        // The handler has already consumed the body, so the stream is rewound
                        // before it is copied into the buffer.
                        app.Request.InputStream.Seek(0, SeekOrigin.Begin);
                        app.Request.InputStream.Read(request, 0, request.Length);
                        insertLog.Parameters.AddWithValue("@request", request);
                        insertLog.Parameters.AddWithValue("@response", ((ResponseRecorder)app.Context.Items["ResponseRecorder"]).Recording);
                    }
                    insertLog.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// A write-only stream that copies each write into a memory buffer and forwards it to the
        /// filter it replaced, so the client's output is unchanged.
        /// </summary>
        internal class ResponseRecorder : Stream {
            Stream output;
            MemoryStream recordingStream = new MemoryStream();

            public ResponseRecorder(HttpResponse response) {
                // The previous filter is kept so output still flows down the rest of the chain.
                output = response.Filter;
                response.Filter = this;
            }

            public byte[] Recording {
                // Returns a copy of everything written so far.
                get { return recordingStream.ToArray(); }
            }

            public override void Close() {
                recordingStream.Close();
                // Closing passes through to the wrapped filter so the rest of the chain is closed
                // too.
                output.Close();
                base.Close();
            }

            public override void Write(byte[] buffer, int offset, int count) {
                recordingStream.Write(buffer, offset, count);
                output.Write(buffer, offset, count);
            }

            public override void Flush() {
                recordingStream.Flush();
                output.Flush();
            }

            public override bool CanRead {
                get { return false; }
            }

            public override bool CanSeek {
                get { return false; }
            }

            public override bool CanWrite {
                get { return true; }
            }

            /// <summary>
            /// CanRead and CanSeek report false, so callers are not expected to use these members;
            /// they throw NotImplementedException.
            /// </summary>
            public override long Length {
                get { throw new NotImplementedException(); }
            }

            public override long Position {
                get { throw new NotImplementedException(); }
                set { throw new NotImplementedException(); }
            }

            public override int Read(byte[] buffer, int offset, int count) {
                throw new NotImplementedException();
            }

            public override long Seek(long offset, SeekOrigin origin) {
                throw new NotImplementedException();
            }

            public override void SetLength(long value) {
                throw new NotImplementedException();
            }
        }
    }
}
