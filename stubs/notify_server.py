#!/usr/bin/env python3
"""Stand-in for the upload-complete HTTP function: prints each POST body that it receives and
answers 200. Usage: python3 stubs/notify_server.py PORT (listens on 127.0.0.1)."""
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        print(self.rfile.read(int(self.headers["Content-Length"])).decode(), flush=True)
        self.send_response(200)
        self.end_headers()


HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
