#!/usr/bin/env python3
"""Stand-in for the licence and update server (the real one is the maker's and can't be had).

It always refuses a licence: every POST /activate and /verify answers Ok false with code
"invalid". GET /update serves update.json beside this file; GET anything else answers a plain
page (the shop and download addresses of that manifest point here).
Start: python3 stubs/license_server.py [port]   (default 18765, the port in src/App.config)
"""
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))


class Handler(BaseHTTPRequestHandler):
    def send_json(self, data):
        body = json.dumps(data, ensure_ascii=False).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        self.rfile.read(length)
        if self.path.rstrip("/") in ("/activate", "/verify"):
            self.send_json({"Ok": False, "Code": "invalid", "Message": "授权码无效，请联系作者购买授权。"})
        else:
            self.send_error(404)

    def do_GET(self):
        if self.path.rstrip("/") == "/update":
            with open(os.path.join(HERE, "update.json"), encoding="utf-8") as f:
                self.send_json(json.load(f))
        else:
            body = "licence server stand-in: {}\n".format(self.path).encode("utf-8")
            self.send_response(200)
            self.send_header("Content-Type", "text/plain; charset=utf-8")
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)

    def log_message(self, fmt, *args):
        sys.stderr.write("license_server: " + (fmt % args) + "\n")


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 18765
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
