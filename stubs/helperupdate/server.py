#!/usr/bin/env python3
"""Stand-in for the update server of the online video helper (it cannot be had here).

The program reaches it as its HTTP proxy (http_proxy=http://127.0.0.1:PORT), never the host it names.
A request for .../video-downloader-update.php?id=<current version> is answered with
<zenvitor><id/><url/><md5/></zenvitor>: the url of the helper file this server serves (on the host the
request named) and the MD5 computed from that file. Any other path ending in the file's name gets the file.
Usage: server.py FILE [--id ID] [--port N] [--seconds N]; prints the port on its first line, then one
line per request; stops after N seconds.
"""
import argparse, hashlib, os, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit

a = argparse.ArgumentParser()
a.add_argument("file")
a.add_argument("--id", default="1")
a.add_argument("--port", type=int, default=0)
a.add_argument("--seconds", type=float, default=300)
args = a.parse_args()
name = os.path.basename(args.file)


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        host = url.netloc or self.headers["Host"]
        if url.path.endswith("/video-downloader-update.php"):
            data = open(args.file, "rb").read()
            body = ("<zenvitor><id>%s</id><url>http://%s%s/%s</url><md5>%s</md5></zenvitor>" % (
                args.id, host, url.path.rsplit("/", 1)[0], name, hashlib.md5(data).hexdigest())).encode()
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
