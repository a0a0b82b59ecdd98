#!/usr/bin/env python3
"""Stand-in for the video sites the online video helper reads (they cannot be reached here).

Serves the media files of a folder on 127.0.0.1, and for each of them a watch page
/watch?v=<file> whose JSON-LD VideoObject gives the title (the file's name without extension),
the duration (ffprobe) and the media address, as a site's page does.
Usage: server.py DIR [--port N] [--seconds N]; prints the port on its first line, stops after N seconds.
"""
import argparse, html, json, os, subprocess, threading
from http.server import SimpleHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

a = argparse.ArgumentParser()
a.add_argument("dir")
a.add_argument("--port", type=int, default=0)
a.add_argument("--seconds", type=float, default=300)
args = a.parse_args()


def duration(path):
    out = subprocess.run(["ffprobe", "-v", "error", "-show_entries", "format=duration", "-of", "csv=p=0", path],
                         capture_output=True, text=True).stdout.strip()
    return "PT%.3fS" % float(out) if out else None


class Handler(SimpleHTTPRequestHandler):
    def __init__(self, *a, **k):
        super().__init__(*a, directory=args.dir, **k)

    def do_GET(self):
        url = urlsplit(self.path)
        if url.path != "/watch":
            return super().do_GET()
        name = os.path.basename(parse_qs(url.query).get("v", [""])[0])
        path = os.path.join(args.dir, name)
        if not name or not os.path.isfile(path):
            return self.send_error(404)
        host = "http://" + self.headers["Host"]
        video = {"@context": "https://schema.org", "@type": "VideoObject", "name": os.path.splitext(name)[0],
                 "contentUrl": host + "/" + name, "uploadDate": "2024-01-01", "duration": duration(path)}
        body = ("<html><head><title>%s</title><script type=\"application/ld+json\">%s</script></head>"
                "<body></body></html>" % (html.escape(video["name"]), json.dumps(video))).encode()
        self.send_response(200)
        self.send_header("Content-Type", "text/html; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
print(server.server_address[1], flush=True)
threading.Timer(args.seconds, server.shutdown).start()
server.serve_forever()
