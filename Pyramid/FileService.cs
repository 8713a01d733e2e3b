/*
 * Serves one file from the WTS machine as the HTTP response body. A request must have file
 * transfer enabled and a file query parameter; the content type is then set from the file
 * extension. The inherited WtsClient methods find the WTS address and ask it for the company's
 * engine port. A second connection to that port sends a length-prefixed file request and skips an
 * eight-byte reply header; the rest of the reply is either streamed to the client or turned into a
 * Fault.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web;
using Microsoft.Win32;

namespace Pyramid
{
    /// <summary>
    /// Sänder fil från WTS till klient som HTTP-respons.
    /// </summary>
    internal class FileService : WtsClient, IHttpHandler
    {
        public FileService(int companyNumber)
            : base(companyNumber)
        { }

        /// <summary>
        /// Returning false means ASP.NET does not reuse this instance for another request.
        /// </summary>
        public bool IsReusable
        {
            get { return false; }
        }
        
        public void ProcessRequest(HttpContext context)
        {
            HttpRequest request = context.Request;
            HttpResponse response = context.Response;
            // Caching is switched off so that every request fetches the file anew from WTS.
            response.Cache.SetCacheability(HttpCacheability.NoCache);
            if (!Properties.Settings.Default.AllowFileTransfer)
                throw new Fault("Filhämtning är inte aktiverad. Sätt AllowFileTransfer till True i web.config för att aktivera funktionen.", null);
            string fileName = request.QueryString["file"];
            if (fileName == null)
                throw new Fault("Ingen file-parameter angiven i urlen. Ange sökvägen med parametern file i urlens query, t.ex. http://localhost/pyramid/1/file?file=filnamn", null);

            response.ContentType = GetMimeType(fileName);
            IPAddress wtsAddress = GetWtsAddress();
            int enginePort = GetEnginePort(wtsAddress);
            // The socket's address family follows the chosen WTS address, so an IPv6-only result
            // can still connect.
            using (TcpClient socketToWts = new TcpClient(wtsAddress.AddressFamily))
            {
                socketToWts.Connect(wtsAddress, enginePort);
                using (NetworkStream streamToWts = socketToWts.GetStream())
                using (StreamWriter streamWriterToWts = new StreamWriter(streamToWts, Encoding.GetEncoding("iso-8859-1")))
                {
                    // The request is written as ISO-8859-1, one byte per character: a lead byte, a
                    // seven-digit zero-padded length, the indicator 'f' and then the file name.
                    streamWriterToWts.Write('\x80');
                    // The 9 counts the lead byte, the seven length digits and 'f'. For "a.pdf" the
                    // length is 9 + 5 = 14, sent as "0000014".
                    int messageLength = 9 + fileName.Length; // len(header + indikator + meddelande)
                    streamWriterToWts.Write(messageLength.ToString("0000000"));
                    streamWriterToWts.Write('f');
                    streamWriterToWts.Write(fileName);
                    // The writer buffers its output, so it is flushed before reading; otherwise
                    // the request might not be sent before the read starts.
                    streamWriterToWts.Flush();
                    // Läs headern
                    byte[] buf = new byte[8];
                    // The eight header bytes are checked only for their count; their content is
                    // not used.
                    int bytesRead = ReadFully(streamToWts, buf);
                    if (bytesRead < 8)
                        throw new Fault("WTS returnerade ofullständigt svar. (Returnerad headerlängd: " + bytesRead + " bytes)", null);
                    // Statusbyte
                    int status = streamToWts.ReadByte();
                    // ReadByte returns -1 if the stream ends right after the header; that also
                    // lands in the error branch, with an empty error text.
                    if (status == 1) // Status: OK.
                        streamToWts.CopyTo(response.OutputStream);
                    else // Felaktiga indata? WTS-felmeddelande, typ "filen saknas"?
                    {
                        using (MemoryStream errorContent = new MemoryStream())
                        {
                            streamToWts.CopyTo(errorContent);
                            // Everything WTS sends after the status byte, until it closes the
                            // stream, is decoded as ISO-8859-1 and becomes the fault message.
                            string errorContentString = Encoding.GetEncoding("iso-8859-1").GetString(errorContent.ToArray());
                            throw new Fault(errorContentString + " (Returnerat fel från WTS.)", null);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Leveransen stöder hämtning av godtyckliga filer (om AllowFileTransfer är true).
        /// Content type bestäms av filändelsen. För okända filändelser söks
        /// windows-registret efter content-typen som matchar filändelsen.
        /// </summary>
        private string GetMimeType(string fileName)
        {
            // The extension is lowercased so that ".PDF" and ".pdf" map alike. A name without an
            // extension gives an empty string and falls past the switch.
            string fileExtension = Path.GetExtension(fileName).ToLower();
            switch (fileExtension)
            {
                case ".pdf": return "application/pdf";
                case ".zip": return "application/zip";
                case ".txt": return "text/plain";
                case ".doc": case ".docx": return "application/msword";
                case ".ppt": case ".pptx": return "application/vnd.ms-powerpoint";
                case ".xls": return "application/vnd.ms-excel";
                case ".xlsx": return "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                case ".msg": return "application/vnd.ms-outlook";
            }
            string contentType = "application/unknown";
            // Unknown extensions are looked up as a key under HKEY_CLASSES_ROOT. Its "Content
            // Type" value is used if present; otherwise "application/unknown" is kept.
            using (RegistryKey regKey = Registry.ClassesRoot.OpenSubKey(fileExtension))
                if(regKey != null && regKey.GetValue("Content Type") != null)
                    contentType = regKey.GetValue("Content Type").ToString();
            return contentType;
        }
    }
}
