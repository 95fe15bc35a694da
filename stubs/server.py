"""Stand-in for Microsoft's sign-in service and Microsoft Graph, seen through an HTTP proxy.

Listens on 127.0.0.1 as the program's HTTPS_PROXY and answers CONNECT for
login.microsoftonline.com (login.py) and graph.microsoft.com (graph.py) only, serving the tunnel
with a certificate for those two names that it makes at start with openssl (trusted through
SSL_CERT_FILE). The tenant starts from tenant.json and is kept in tenant-state.json across runs.
Usage: server.py FOLDER; it writes FOLDER/cert.pem, then FOLDER/port once it listens.
"""
import json, os, shutil, ssl, subprocess, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit
import graph, login

HOSTS = {"login.microsoftonline.com": login, "graph.microsoft.com": graph}
here, folder = os.path.dirname(os.path.abspath(__file__)), sys.argv[1]
state = os.path.join(here, "tenant-state.json")
if not os.path.exists(state):
    shutil.copy(os.path.join(here, "tenant.json"), state)
tenant, lock = json.load(open(state)), threading.Lock()
cert, key = os.path.join(folder, "cert.pem"), os.path.join(folder, "key.pem")
subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "2", "-subj", "/CN=Microsoft stand-in",
                "-addext", "subjectAltName=" + ",".join("DNS:" + host for host in HOSTS), "-addext", "basicConstraints=critical,CA:TRUE",
                "-keyout", key, "-out", cert], check=True, capture_output=True)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_CONNECT(self):
        self.service = HOSTS.get(self.path.split(":")[0])
        if not self.service:
            return self.send_error(403, "Only " + " and ".join(HOSTS))
        self.send_response(200, "Connection established")
        self.end_headers()
        self.request = context.wrap_socket(self.connection, server_side=True)
        self.setup()
        self.close_connection = False

    def do_GET(self):
        url = urlsplit(self.path)
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        with lock:
            status, answer = self.service.handle(self.command, url.path, parse_qs(url.query), self.headers, body, tenant)
            if self.command != "GET":
                json.dump(tenant, open(state, "w"), indent=1)
        data = answer.encode() if isinstance(answer, str) else json.dumps(answer).encode() if answer is not None else b""
        self.send_response(status)
        self.send_header("Content-Type", "text/html" if isinstance(answer, str) else "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    do_POST = do_PATCH = do_GET


server = ThreadingHTTPServer(("127.0.0.1", 0), Handler)
with open(os.path.join(folder, "port"), "w") as port:
    port.write(str(server.server_address[1]))
server.serve_forever()
