/*
 * Forwards a SOAP or WSDL request over TCP to the address and port that WtsClient supplies, and
 * streams the reply back as the HTTP response. It writes a fixed-width header in ISO-8859-1, then
 * the raw request body. After an 8-byte reply header, it copies everything the server sends until
 * the connection closes. Unsupported encodings, oversized bodies and a short header are reported
 * by throwing Fault.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web;
using System.Web.UI;

namespace Pyramid {
    class WebService : WtsClient, IHttpHandler {
        public WebService(int companyNumber) : base(companyNumber) { }

        public bool IsReusable {
            get { return false; }
        }

        public void ProcessRequest(HttpContext context) {
            HttpRequest request = context.Request;
            HttpResponse response = context.Response;
            response.Cache.SetCacheability(HttpCacheability.NoCache);
            response.ContentEncoding = request.ContentEncoding;
            response.Charset = response.ContentEncoding.BodyName;
            response.ContentType = "text/xml";
            // Parameters such as charset are stripped before comparing, so "application/soap+xml;
            // charset=utf-8" keeps the SOAP 1.2 content type.
            if (request.ContentType.Split(';')[0].Trim() == "application/soap+xml") response.ContentType = "application/soap+xml";
            IPAddress address = GetWtsAddress();
            int enginePort = GetEnginePort(address);
            using (TcpClient socket = new TcpClient(address.AddressFamily)) {
                socket.Connect(address, enginePort);
                using (NetworkStream network = socket.GetStream()) {
                    // ISO-8859-1 maps characters 0–255 one-to-one to bytes, so each char written
                    // below takes exactly one byte.
                    using (StreamWriter socketWriter = new StreamWriter(network, Encoding.GetEncoding("iso-8859-1"))) {
                        switch (request.ContentEncoding.BodyName) {
                            case "iso-8859-1": socketWriter.Write((char)0x80); break;
                            case "utf-8": socketWriter.Write((char)0x81); break;
                            case "utf-16": socketWriter.Write((char)0x84); break;
                            default: throw new Fault("Teckenkodningen " + request.ContentEncoding.BodyName + " stöds inte. Använd iso-8859-1, utf-8 eller utf-16.");
                        }
                        // This equals the header written here: 1 marker byte, 7 length digits, 1
                        // mode byte, 25 address bytes and 150 URL bytes.
                        int overhead = 184;
                        int recordSize = overhead + request.TotalBytes;
                        if (recordSize <= 9999999) {
                            // Written as seven zero-padded digits, e.g. a 1000-byte body gives
                            // 1184 and "0001184"; the largest body accepted is 9999815 bytes.
                            socketWriter.Write(recordSize.ToString("0000000"));
                        }
                        else
                            throw new Fault("Anropets datamängd kan inte överstiga " + (9999999 - overhead) + " bytes. Anropets datamängd är " + request.TotalBytes + " bytes.");
                        socketWriter.Write(request.Url.Query.ToLower() == "?wsdl" ? 'l' : 'w');
                        // Padded with NUL and then cut, so each field is exactly its width
                        // whatever the source length.
                        socketWriter.Write(request.UserHostAddress.PadRight(25, '\0').Substring(0, 25));
                        socketWriter.Write(request.Url.GetLeftPart(UriPartial.Path).PadRight(150, '\0').Substring(0, 150));
                        // Flushing pushes the header onto the socket before the body is copied
                        // straight to the same stream, which keeps them in order.
                        socketWriter.Flush();
                        request.InputStream.CopyTo(network);
                        network.Flush();
                        var headerBytes = new byte[8];
                        int read = ReadFully(network, headerBytes);
                        // If fewer than 8 header bytes arrive, the call fails with a Fault instead
                        // of copying a partial reply.
                        if (read < 8) throw new Fault("WTS returnerade ofullständigt svar. (Returnerad headerlängd: " + read + " bytes)");
                        network.CopyTo(response.OutputStream);
                    }
                }
            }
        }
    }
}
