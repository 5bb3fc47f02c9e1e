#!/usr/bin/env python3
"""Stand-in for the publisher's licensing server. It refuses every activation, as a licence
server does for a key it did not issue, so no key, setting or date can pass the licence check.

Usage: python3 stubs/licensing-server.py [PORT]
Listens on 127.0.0.1 (PORT 0 picks a free one) and prints the port it took on its first line.
"""
import http.server
import json
import sys


class Handler(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        if self.path != "/api/licence/activate":
            self.send_error(404)
            return
        answer = json.dumps({"success": False, "message": "This licence key was not recognised. Check the key and the email you used to buy."}).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(answer)))
        self.end_headers()
        self.wfile.write(answer)


server = http.server.HTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 5077), Handler)
print(server.server_address[1], flush=True)
server.serve_forever()
