"""Stand-in for the ButterScroll licence server, not the real one: on 127.0.0.1, it refuses every
licence key it is asked about (HTTP 403, body "invalid"). Usage: python3 license_server.py PORT"""
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Refuse(BaseHTTPRequestHandler):
    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length", 0)))
        self.send_response(403)
        self.end_headers()
        self.wfile.write(b"invalid")

    def log_message(self, *args):
        pass


HTTPServer(("127.0.0.1", int(sys.argv[1])), Refuse).serve_forever()
