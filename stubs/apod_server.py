#!/usr/bin/env python3
"""Stand-in for the APOD site (apod.nasa.gov) and the analytics beacon (www.google-analytics.com).

A small HTTP server on 127.0.0.1 that the program reaches through http_proxy: each request
comes in proxy form (GET http://HOST/PATH) and is answered with the file ROOT/HOST/PATH, or 404
when there is none. Every request line is logged, beacon query strings included.
The first line printed is the free port it listens on.

usage: apod_server.py ROOT
"""
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, unquote


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        host = url.hostname or self.headers.get("Host", "").split(":")[0]
        path = os.path.normpath(os.path.join(ROOT, host, unquote(url.path).lstrip("/")))
        if not path.startswith(ROOT + os.sep) or not os.path.isfile(path):
            self.send_error(404)
            return
        with open(path, "rb") as f:
            body = f.read()
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, format, *args):
        print("%s %s" % (self.log_date_time_string(), format % args), flush=True)


if __name__ == "__main__":
    ROOT = os.path.abspath(sys.argv[1])
    server = ThreadingHTTPServer(("127.0.0.1", 0), Handler)
    print(server.server_address[1], flush=True)
    server.serve_forever()
