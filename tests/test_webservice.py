"""SOAP calls, WSDL, file download, the company and no-company pages and their faults, through the README's host."""
import contextlib, os, socket, threading, unittest
import xml.etree.ElementTree as ET
from host import Host, envelope, free_ports, SOAP11, SOAP12

host = Host()


def setUpModule():
    host.start()


def tearDownModule():
    host.stop()


def soap_fault(body, ns=SOAP11):
    fault = ET.fromstring(body).find("{%s}Body/{%s}Fault" % (ns, ns))
    return fault.findtext("faultstring") if ns == SOAP11 else fault.findtext("{%s}Reason/{%s}Text" % (ns, ns))


@contextlib.contextmanager
def lookup_answering(port, answer):
    """A port lookup of the test's own, answering every company with answer; yields what it was sent."""
    server = socket.create_server(("127.0.0.1", port))
    received = []

    def serve():
        while True:
            try:
                connection = server.accept()[0]
            except OSError:
                return
            with connection:
                received.append(connection.recv(100))
                connection.sendall(answer)

    threading.Thread(target=serve, daemon=True).start()
    try:
        yield received
    finally:
        server.shutdown(socket.SHUT_RDWR)
        server.close()


class SoapCall(unittest.TestCase):
    def test_soap_call_is_answered_by_the_wts(self):
        status, content_type, body = host.call("/1", envelope().encode(), "text/xml; charset=utf-8")
        self.assertEqual((200, "text/xml; charset=utf-8"), (status, content_type))
        answer = ET.fromstring(body).find("{%s}Body/{urn:test}EchoResponse" % SOAP11)
        self.assertEqual("hej åäö", answer.findtext("{urn:test}text"))

    def test_response_keeps_the_request_charset_and_soap_version(self):
        for ns, media_type, charset in [(SOAP11, "text/xml", "iso-8859-1"), (SOAP11, "text/xml", "utf-16"),
                                        (SOAP12, "application/soap+xml", "utf-8")]:
            with self.subTest(charset=charset):
                status, content_type, body = host.call("/1", envelope(ns).encode(charset), media_type + "; charset=" + charset)
                self.assertEqual((200, media_type + "; charset=" + charset), (status, content_type))
                text = ET.fromstring(body.decode(charset).lstrip("\ufeff").split("?>", 1)[1])
                self.assertEqual("hej åäö", text.findtext("{%s}Body/{urn:test}EchoResponse/{urn:test}text" % ns))

    def test_other_charset_is_a_fault(self):
        status, _, body = host.call("/1", envelope().encode("utf-32"), "text/xml; charset=utf-32")
        self.assertEqual(500, status)
        self.assertIn("Teckenkodningen utf-32 stöds inte", soap_fault(body.decode("utf-32").split("?>", 1)[1]))

    def test_unknown_company_is_a_soap_fault_in_the_call_version(self):
        status, content_type, body = host.call("/7", envelope().encode(), "text/xml; charset=utf-8")
        self.assertEqual((500, "text/xml; charset=utf-8"), (status, content_type))
        self.assertIn("Felaktigt företagsnummer i URL:n. (WTS-felkod: -1) Företagsnummer: 7.", soap_fault(body))
        self.assertIn("WTS-dator: localhost", ET.fromstring(body).findtext(".//detail"))
        status, content_type, body = host.call("/7", envelope(SOAP12).encode(), "application/soap+xml; charset=utf-8")
        self.assertEqual((500, "application/soap+xml; charset=utf-8"), (status, content_type))
        self.assertIn("WTS-felkod: -1", soap_fault(body, SOAP12))
        fault = ET.fromstring(body).find("{%s}Body/{%s}Fault" % (SOAP12, SOAP12))
        self.assertEqual(["Code", "Reason", "Detail"], [child.tag.split("}")[1] for child in fault])
        self.assertIn("WTS-dator: localhost", fault.findtext("{%s}Detail" % SOAP12))


class Wsdl(unittest.TestCase):
    def test_wsdl_comes_from_the_wts(self):
        status, content_type, body = host.call("/1?wsdl")
        self.assertEqual((200, "text/xml; charset=utf-8"), (status, content_type))
        address = ET.fromstring(body).find(".//{http://schemas.xmlsoap.org/wsdl/soap/}address")
        self.assertEqual("http://127.0.0.1:%d/1" % host.port, address.get("location"))


class Pages(unittest.TestCase):
    def test_company_page(self):
        status, content_type, body = host.call("/1")
        self.assertEqual((200, "text/html"), (status, content_type))
        self.assertIn("webbtjänst för företag 1.", body.decode())
        self.assertIn('<a href="?wsdl">', body.decode())

    def test_no_company(self):
        status, content_type, body = host.call("/")
        self.assertEqual((200, "text/html"), (status, content_type))
        self.assertIn("Ange företagsnumret sist i URL:en", body.decode())
        for path, body in [("/", envelope().encode()), ("/?wsdl", None)]:
            status, content_type, answer = host.call(path, body, "text/xml; charset=utf-8")
            self.assertTrue(content_type.startswith("text/xml"))
            self.assertIn("Inget företagsnummer angivet.", soap_fault(answer))


class FileTransferOff(unittest.TestCase):
    def test_file_transfer_off_is_a_fault(self):
        status, content_type, body = host.call("/1/file?file=faktura.pdf")
        self.assertEqual((500, "text/html"), (status, content_type.split(";")[0]))
        self.assertIn("<title>Filh&#228;mtning &#228;r inte aktiverad.", body.decode())


class FileTransfer(unittest.TestCase):
    @classmethod
    def setUpClass(cls):
        with open(os.path.join(host.files, "faktura.pdf"), "wb") as f:
            f.write(b"%PDF-1.4 \x00\xff")
        host.configure(AllowFileTransfer="True")

    @classmethod
    def tearDownClass(cls):
        host.configure(AllowFileTransfer="False")

    def test_file_download(self):
        self.assertEqual((200, "application/pdf", b"%PDF-1.4 \x00\xff"), host.call("/1/file?file=faktura.pdf"))

    def test_file_faults(self):
        status, content_type, body = host.call("/1/file?file=saknas.txt")
        self.assertEqual((500, "text/plain"), (status, content_type.split(";")[0]))
        self.assertTrue(body.decode().startswith("Filen "))
        self.assertIn("saknas.txt finns inte. (Returnerat fel från WTS.)", body.decode())
        status, _, body = host.call("/1/file")
        self.assertEqual(500, status)
        self.assertIn("Ingen file-parameter angiven i urlen.", body.decode())


class PortLookup(unittest.TestCase):
    @classmethod
    def setUpClass(cls):
        cls.port = free_ports(1)
        host.configure(WtsPort=cls.port)

    @classmethod
    def tearDownClass(cls):
        host.configure(WtsPort=host.wts)

    def test_wts_not_running(self):
        for agent, expected in [("tests", 500), ("Pyramid klient", 200)]:
            status, _, body = host.call("/1", envelope().encode(), "text/xml; charset=utf-8", agent=agent)
            self.assertEqual(expected, status)
            self.assertIn("Kan inte ansluta till WTS-tjänsten. Är WTS-tjänsten avstängd?", soap_fault(body))

    def test_wts_busy_is_tried_ten_times(self):
        with lookup_answering(self.port, b"0") as received:
            status, _, body = host.call("/1", envelope().encode(), "text/xml; charset=utf-8")
        self.assertEqual(500, status)
        self.assertIn("WTS-tjänsten är tillfälligt inte nåbar.", soap_fault(body))
        self.assertEqual([b"1\0"] * 10, received)

    def test_non_numeric_answer(self):
        with lookup_answering(self.port, b"upptagen"):
            status, _, body = host.call("/1", envelope().encode(), "text/xml; charset=utf-8")
        self.assertEqual(500, status)
        self.assertIn("icke-numeriskt svar när WTS-tjänsten skulle returnera portnr: 'upptagen' (8 bytes)", soap_fault(body))


if __name__ == "__main__":
    unittest.main()
