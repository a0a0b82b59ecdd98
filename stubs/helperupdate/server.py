#!/usr/bin/env python3
"""Stand-in for the update server of the online video helper (it cannot be had here).

The program reaches it as its HTTP proxy (http_proxy=http://127.0.0.1:PORT), never the host it names.
An https request comes as a CONNECT tunnel, in which this server speaks TLS with a self-signed
certificate for support.example (the update host), made with openssl at CERT (its key at CERT.key)
when CERT is absent; the program accepts it once the user trusts it (cert-sync --user CERT).
A request for .../video-downloader-update.php?id=<current version> is answered with
<zenvitor><id/><url/><md5/></zenvitor>: the url of the helper file this server serves (on the scheme and
host the request named) and the MD5 computed from that file. Any other path ending in the file's name
gets the file.
Usage: server.py FILE [--id ID] [--port N] [--seconds N] [--cert CERT]; prints the port on its first
line, then one line per request, its method and URL (https://... for a tunnel's requests, which are
not themselves logged as CONNECT); stops after N seconds.
"""
import argparse, hashlib, os, ssl, subprocess, tempfile, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit

a = argparse.ArgumentParser()
a.add_argument("file")
a.add_argument("--id", default="1")
a.add_argument("--port", type=int, default=0)
a.add_argument("--seconds", type=float, default=300)
a.add_argument("--cert", default=os.path.join(tempfile.gettempdir(), "helperupdate.crt"))
args = a.parse_args()
name = os.path.basename(args.file)

if not os.path.exists(args.cert):
    subprocess.run(["openssl", "req", "-x509", "-newkey", "ec", "-pkeyopt", "ec_paramgen_curve:prime256v1",
                    "-nodes", "-days", "3650", "-subj", "/CN=support.example", "-addext", "subjectAltName=DNS:support.example",
                    "-keyout", args.cert + ".key", "-out", args.cert], check=True, capture_output=True)
tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
tls.load_cert_chain(args.cert, args.cert + ".key")


class Handler(BaseHTTPRequestHandler):
    def do_CONNECT(self):
        self.send_response_only(200)
        self.end_headers()
        try:
            Handler(tls.wrap_socket(self.connection, server_side=True), self.client_address, self.server)
        except (ssl.SSLError, OSError):
            pass
        self.close_connection = True

    def do_GET(self):
        if isinstance(self.connection, ssl.SSLSocket):
            self.path = "https://" + self.headers["Host"] + self.path
        url = urlsplit(self.path)
        host = url.netloc or self.headers["Host"]
        if url.path.endswith("/video-downloader-update.php"):
            data = open(args.file, "rb").read()
            body = ("<zenvitor><id>%s</id><url>%s://%s%s/%s</url><md5>%s</md5></zenvitor>" % (
                args.id, url.scheme or "http", host, url.path.rsplit("/", 1)[0], name, hashlib.md5(data).hexdigest())).encode()
        elif url.path.endswith("/" + name):
            body = open(args.file, "rb").read()
        else:
            return self.send_error(404)
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, fmt, *a):
        print("%s %s" % (self.command, self.path), flush=True)


server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
print(server.server_address[1], flush=True)
threading.Timer(args.seconds, server.shutdown).start()
server.serve_forever()
