"""Runs the web service as README.md starts it (start.sh: WTS stand-in, fastcgi-mono-server4, nginx) on free ports."""
import http.client, os, re, signal, socket, subprocess, tempfile, time

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
SOAP11 = "http://schemas.xmlsoap.org/soap/envelope/"
SOAP12 = "http://www.w3.org/2003/05/soap-envelope"


def envelope(ns=SOAP11, text="hej åäö"):
    return ('<?xml version="1.0"?><soap:Envelope xmlns:soap="%s"><soap:Body><Echo xmlns="urn:test">'
            '<text>%s</text></Echo></soap:Body></soap:Envelope>' % (ns, text))


def free_ports(count):
    """A free port on 127.0.0.1 followed by count - 1 free ones (the WTS stand-in takes two in a row)."""
    while True:
        with socket.socket() as first:
            first.bind(("127.0.0.1", 0))
            port = first.getsockname()[1]
            try:
                for p in range(port + 1, port + count):
                    with socket.socket() as s:
                        s.bind(("127.0.0.1", p))
                return port
            except OSError:
                pass


class Host:
    def __init__(self):
        self.run = tempfile.mkdtemp(prefix="pyramid-")
        self.app = os.path.join(self.run, "app")
        self.files = os.path.join(self.run, "files")
        self.log_file = os.path.join(self.app, "App_Data", "log.sdf")
        self.port = free_ports(1)

    def start(self):
        self.wts = free_ports(2)
        env = dict(os.environ, PYRAMID_RUN=self.run, PYRAMID_PORT=str(self.port), WTS_PORT=str(self.wts))
        with open(os.path.join(self.run, "host.log"), "a") as log:
            self.process = subprocess.Popen(["bash", os.path.join(ROOT, "start.sh")], env=env, start_new_session=True,
                                            stdout=log, stderr=log)
        self.wait()

    def stop(self):
        os.killpg(self.process.pid, signal.SIGTERM)
        self.process.wait()
        time.sleep(1)

    def wait(self):
        deadline = time.time() + 120
        while True:
            try:
                if self.call("/")[0] == 200:
                    return
            except OSError:
                pass
            if time.time() > deadline:
                raise RuntimeError("the web service did not start: see " + self.run)
            time.sleep(0.5)

    def call(self, path, body=None, content_type=None, method=None, source="127.0.0.1", agent="tests"):
        """Returns status, Content-Type and body bytes."""
        connection = http.client.HTTPConnection("127.0.0.1", self.port, timeout=60, source_address=(source, 0))
        headers = {"User-Agent": agent}
        if content_type:
            headers["Content-Type"] = content_type
        connection.request(method or ("GET" if body is None else "POST"), path, body, headers)
        response = connection.getresponse()
        result = response.status, response.getheader("Content-Type"), response.read()
        connection.close()
        return result

    def configure(self, **settings):
        """Writes settings into the laid-out Web.config as the setup program does; the application restarts."""
        path = os.path.join(self.app, "Web.config")
        with open(path, encoding="utf-8") as f:
            text = f.read()
        for name, value in settings.items():
            text = re.sub(r'(name="%s"[^>]*>\s*<value>).*?(</value>)' % name, lambda m: m.group(1) + str(value) + m.group(2),
                          text, flags=re.S)
        with open(path, "w", encoding="utf-8") as f:
            f.write(text)
        time.sleep(2)
        self.wait()
