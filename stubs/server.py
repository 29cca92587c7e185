#!/usr/bin/env python3
"""Stand-in for the web services that the program calls and that cannot be reached here.

One HTTP server that is also the program's proxy: a request for http://host/... (or, after a
CONNECT, for https://host/...) is dispatched by its host to the service module in services/ that
serves it, and every such service answers by searching catalog.json. HTTPS tunnels end here with a
certificate made at start for every served host; its path is printed so that a client can trust it.
Every proxied request is kept, and a direct GET /__received returns them as JSON.

    python3 stubs/server.py [port]      prints "port N cert PATH" once it listens
"""
import glob, importlib.util, json, os, ssl, subprocess, sys, tempfile, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs

HERE = os.path.dirname(os.path.abspath(__file__))
with open(os.path.join(HERE, "catalog.json"), encoding="utf-8") as f:
    CATALOG = json.load(f)

RECEIVED = []
LOCK = threading.Lock()


class Request:
    """What a service handler sees of one request."""

    def __init__(self, handler, host, target, body):
        parts = urlsplit(target)
        self.handler, self.host, self.method, self.body = handler, host, handler.command, body
        self.path, self.query_string = parts.path, parts.query
        self.query = {k: v[-1] for k, v in parse_qs(parts.query, keep_blank_values=True).items()}
        self.headers = handler.headers

    def reply(self, body, content_type="text/plain; charset=utf-8", status=200, headers=None):
        """Sends bytes or text; honours HEAD and a single Range."""
        if isinstance(body, str):
            body = body.encode("utf-8")
        extra = dict(headers or {})
        rng = self.headers.get("Range")
        start, end = 0, len(body) - 1
        if rng and rng.startswith("bytes=") and status == 200:
            first, _, last = rng[6:].split(",")[0].partition("-")
            start = int(first) if first else max(0, len(body) - int(last))
            end = min(int(last), len(body) - 1) if first and last else len(body) - 1
            status = 206
            extra["Content-Range"] = "bytes %d-%d/%d" % (start, end, len(body))
        part = body[start:end + 1]
        h = self.handler
        h.send_response(status)
        h.send_header("Content-Type", content_type)
        h.send_header("Content-Length", str(len(part)))
        h.send_header("Accept-Ranges", "bytes")
        for k, v in extra.items():
            h.send_header(k, v)
        h.end_headers()
        if self.method != "HEAD":
            h.wfile.write(part)

    def json(self, value, status=200):
        self.reply(json.dumps(value), "application/json; charset=utf-8", status)


def not_found(req):
    req.reply("not found", status=404)


def load_services():
    """Each module in services/ has HOSTS: host name -> handler(Request, CATALOG)."""
    routes = {}
    for path in sorted(glob.glob(os.path.join(HERE, "services", "*.py"))):
        spec = importlib.util.spec_from_file_location(os.path.basename(path)[:-3], path)
        module = importlib.util.module_from_spec(spec)
        spec.loader.exec_module(module)
        routes.update(module.HOSTS)
    return routes


ROUTES = load_services()


def make_certificate(hosts):
    folder = tempfile.mkdtemp(prefix="service-stub-")
    cert, key = os.path.join(folder, "stub.pem"), os.path.join(folder, "stub.key")
    san = ",".join("DNS:" + h for h in hosts)
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "30",
                    "-keyout", key, "-out", cert, "-subj", "/CN=service stub",
                    "-addext", "subjectAltName=" + san, "-addext", "basicConstraints=critical,CA:TRUE"],
                   check=True, capture_output=True)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    return cert, context


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    tunnel_host = None

    def log_message(self, *args):
        pass

    def do_CONNECT(self):
        self.send_response(200, "Connection established")
        self.end_headers()
        self.tunnel_host = self.path.split(":")[0]
        self.connection = TLS.wrap_socket(self.connection, server_side=True)
        self.rfile = self.connection.makefile("rb")
        self.wfile = self.connection.makefile("wb", buffering=0)
        self.close_connection = False

    def serve(self):
        length = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(length) if length else b""
        target = self.path
        if target.startswith("http://") or target.startswith("https://"):
            host = urlsplit(target).hostname
        elif self.tunnel_host:
            host = self.tunnel_host
        else:
            return self.control(Request(self, "", target, body))
        req = Request(self, host, target, body)
        with LOCK:
            RECEIVED.append({"host": host, "method": req.method, "path": req.path,
                             "query": req.query, "body": body.decode("utf-8", "replace")})
        try:
            ROUTES.get(host, lambda r, c: not_found(r))(req, CATALOG)
        except Exception as e:  # a broken handler answers 500, as a failing server would
            req.reply("stub error: %r" % e, status=500)

    def control(self, req):
        if req.path == "/__received":
            with LOCK:
                req.json([r for r in RECEIVED if r["host"] == req.query.get("host", r["host"])])
        else:
            not_found(req)

    do_GET = do_POST = do_HEAD = serve


if __name__ == "__main__":
    CERT, TLS = make_certificate(sorted(ROUTES))
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 0), Handler)
    server.daemon_threads = True
    print("port %d cert %s" % (server.server_port, CERT), flush=True)
    server.serve_forever()
