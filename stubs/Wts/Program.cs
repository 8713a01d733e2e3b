// Stand-in for the WTS server, which can't be had here. It speaks the protocol as Pyramid's WtsClient,
// WebService and FileService write it, and computes its answers from the request:
// - port lookup: a company number ended by '\0' is answered by the engine port if the company is served, else -1;
// - engine: a record of indicator byte (charset), 7-digit length and type; a SOAP call ('w') gets a SOAP
//   response naming the called operation and echoing its content, a WSDL request ('l') a WSDL naming the
//   URL it was given, both in the request's charset; a file request ('f') gets status 1 and the file from
//   the folder named on the command line, or another status and an error text.
// Usage: mono Wts.exe LOOKUP_PORT ENGINE_PORT FILE_FOLDER COMPANY...
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;

namespace Wts
{
    static class Program
    {
        static readonly Encoding Latin1 = Encoding.GetEncoding("iso-8859-1");

        static void Main(string[] args)
        {
            int lookupPort = int.Parse(args[0]), enginePort = int.Parse(args[1]);
            string folder = args[2];
            string[] companies = args.Skip(3).ToArray();
            Listen(lookupPort, stream =>
            {
                var company = new StringBuilder();
                for (int b; (b = stream.ReadByte()) > 0;)
                    company.Append((char)b);
                Write(stream, Encoding.ASCII.GetBytes(companies.Contains(company.ToString()) ? enginePort.ToString() : "-1"));
            });
            Listen(enginePort, stream => Engine(stream, folder));
            Console.WriteLine("WTS stand-in: port lookup on 127.0.0.1:" + lookupPort + ", engine on port " + enginePort +
                ", companies " + string.Join(", ", companies) + ", files from " + folder);
        }

        static void Listen(int port, Action<NetworkStream> serve)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        try
                        {
                            using (client)
                            using (var stream = client.GetStream())
                                serve(stream);
                        }
                        catch (Exception e)
                        {
                            Console.Error.WriteLine(e);
                        }
                    });
                }
            }).Start();
        }

        static void Engine(Stream stream, string folder)
        {
            byte[] header = Read(stream, 8);
            byte indicator = header[0];
            var encoding = Encoding.GetEncoding(indicator == 0x80 ? "iso-8859-1" : indicator == 0x81 ? "utf-8" : "utf-16");
            byte[] record = Read(stream, int.Parse(Encoding.ASCII.GetString(header, 1, 7)) - 8);
            byte[] reply;
            if (record[0] == 'f')
            {
                string path = Path.Combine(folder, Latin1.GetString(record, 1, record.Length - 1));
                reply = File.Exists(path)
                    ? new byte[] { 1 }.Concat(File.ReadAllBytes(path)).ToArray()
                    : new byte[] { 0 }.Concat(Latin1.GetBytes("Filen " + path + " finns inte.")).ToArray();
            }
            else
            {
                string url = Latin1.GetString(record, 26, 150).TrimEnd('\0');
                string xml = "<?xml version=\"1.0\" encoding=\"" + encoding.WebName + "\"?>";
                if (record[0] == 'l')
                    xml += "<wsdl:definitions xmlns:wsdl=\"http://schemas.xmlsoap.org/wsdl/\" xmlns:soap=\"http://schemas.xmlsoap.org/wsdl/soap/\">" +
                        "<wsdl:service name=\"Pyramid\"><wsdl:port name=\"Pyramid\"><soap:address location=\"" + SecurityElement.Escape(url) + "\" />" +
                        "</wsdl:port></wsdl:service></wsdl:definitions>";
                else
                {
                    var request = new XmlDocument();
                    request.Load(new StreamReader(new MemoryStream(record, 176, record.Length - 176), encoding));
                    string soap = request.DocumentElement.NamespaceURI;
                    var operation = request.DocumentElement["Body", soap].ChildNodes.OfType<XmlElement>().First();
                    xml += "<soap:Envelope xmlns:soap=\"" + soap + "\"><soap:Body><" + operation.LocalName + "Response xmlns=\"" + operation.NamespaceURI + "\">" +
                        operation.InnerXml + "</" + operation.LocalName + "Response></soap:Body></soap:Envelope>";
                }
                reply = encoding.GetBytes(xml);
            }
            Write(stream, new[] { indicator }.Concat(Encoding.ASCII.GetBytes((8 + reply.Length).ToString("0000000"))).Concat(reply).ToArray());
        }

        static byte[] Read(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
                if ((n = stream.Read(buffer, read, count - read)) == 0)
                    throw new EndOfStreamException();
            return buffer;
        }

        static void Write(Stream stream, byte[] bytes)
        {
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
