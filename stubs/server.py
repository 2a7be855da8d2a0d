"""Stand-in for the product's web and API servers, which cannot be had here.

server.py [port] [folder ...] serves, for GET and POST, the files of the folders given, then of data/.
With ?update_time=T, a file unchanged since T answers "[]". "{host}" in a file becomes the Host asked.
"""
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

ROOTS = sys.argv[2:] + [os.path.join(os.path.dirname(os.path.abspath(__file__)), "data")]


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        paths = [os.path.join(root, url.path.lstrip("/") or "index.html") for root in ROOTS]
        path = next((p for p in paths if os.path.isfile(p)), None)
        if not path:
            self.send_error(404)
            return
        since = parse_qs(url.query).get("update_time")
        if since and os.path.getmtime(path) <= float(since[0]):
            body = b"[]"
        else:
            with open(path, "rb") as f:
                body = f.read().replace(b"{host}", self.headers.get("Host", "").encode())
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length", 0)))
        self.do_GET()


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 8089), Handler).serve_forever()
