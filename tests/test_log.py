"""The call log: turned on, recorded, shown, opened, emptied and guarded, through the README's host."""
import os, re, unittest
from urllib.parse import urlencode
from host import Host, envelope

host = Host()
ROW = re.compile(r'<tr>\s*<td>(.*?)</td>\s*<td>(.*?)</td>\s*<td>(.*?)</td>\s*<td>(.*?)</td>\s*'
                 r'<td><a href="(.*?)">(.*?)</a></td>\s*<td><a href="(.*?)">(.*?)</a></td>', re.S)
NOTICE = "Anropsloggen visas inte för denna anropsadress."


def setUpModule():
    host.start()


def tearDownModule():
    host.stop()


def save_settings(*checked):
    form = urlencode({name: "on" for name in checked}).encode()
    return host.call("/Log.aspx", form, "application/x-www-form-urlencoded")


def rows():
    """The rows of the log page: time, company, milliseconds, WTS tries, request link and text, response link and text."""
    status, _, body = host.call("/Log.aspx")
    assert status == 200, body
    return ROW.findall(body.decode())


def soap_call(company=1, charset="utf-8"):
    return host.call("/%d" % company, envelope().encode(charset), "text/xml; charset=" + charset)


class Log(unittest.TestCase):
    def setUp(self):
        save_settings("EnableLogging", "AlsoLogRequestAndResponseContent")
        host.call("/Log.aspx?delete")

    def test_calls_are_recorded_and_shown_newest_first(self):
        soap_call(1)
        host.call("/2?wsdl")
        (wsdl, call) = rows()
        self.assertEqual(("2", "1", "", "WSDL"), (wsdl[1], wsdl[3], wsdl[5], wsdl[7]))
        self.assertEqual(("1", "1", "Echo", "EchoResponse"), (call[1], call[3], call[5], call[7]))
        self.assertTrue(call[2].isdigit())
        self.assertRegex(call[4], "^Log/Request\\?id=[0-9A-F]{16}$")
        self.assertGreater(wsdl[4], call[4])

    def test_logged_call_opens_with_its_content_type_and_charset(self):
        request = envelope().encode("utf-16")
        _, _, response = host.call("/1", request, "text/xml; charset=utf-16")
        (row,) = rows()
        self.assertEqual((200, "text/xml; charset=utf-16", request), host.call("/" + row[4]))
        self.assertEqual((200, "text/xml; charset=utf-16", response), host.call("/" + row[6]))

    def test_settings_decide_what_is_recorded(self):
        save_settings("EnableLogging")
        soap_call()
        self.assertEqual([("1", "", "")], [(row[1], row[5], row[7]) for row in rows()])
        save_settings()
        soap_call()
        self.assertEqual(1, len(rows()))

    def test_empty_the_log(self):
        soap_call()
        self.assertTrue(os.path.exists(host.log_file))
        status, _, body = host.call("/Log.aspx?delete")
        self.assertEqual(200, status)
        self.assertFalse(os.path.exists(host.log_file))
        self.assertEqual([], ROW.findall(body.decode()))
        soap_call()
        self.assertEqual(1, len(rows()))

    def test_a_log_file_that_is_no_database_is_made_anew(self):
        with open(host.log_file, "wb") as f:
            f.write(b"ingen databas" * 100)
        soap_call()
        self.assertEqual(1, len(rows()))

    def test_other_addresses_get_the_notice(self):
        soap_call()
        (row,) = rows()
        for path in ["/Log.aspx", "/" + row[4], "/" + row[6], "/Log.aspx?delete"]:
            status, _, body = host.call(path, source="127.0.0.2")
            self.assertEqual(200, status)
            self.assertIn(NOTICE, body.decode())
            self.assertNotIn("<table", body.decode())
        self.assertTrue(os.path.exists(host.log_file))

    def test_names_that_do_not_resolve_are_listed_in_red(self):
        host.configure(AllowAccessToLog="<ArrayOfString><string>127.0.0.1</string><string>ingen.invalid</string></ArrayOfString>")
        _, _, body = host.call("/Log.aspx", source="127.0.0.2")
        self.assertIn(NOTICE, body.decode())
        self.assertIn("<div style='color: red;'>Kan inte sl&#229; upp v&#228;rdnamnet &#39;ingen.invalid&#39; i DNS.", body.decode())

    def test_settings_survive_a_restart(self):
        save_settings("AlsoLogRequestAndResponseContent")
        host.stop()
        host.start()
        _, _, body = host.call("/Log.aspx")
        self.assertIn('name="EnableLogging"  />', body.decode())
        self.assertIn('name="AlsoLogRequestAndResponseContent" checked />', body.decode())


if __name__ == "__main__":
    unittest.main()
