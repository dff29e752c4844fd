"""Stand-in for the game's server: answers GET /health on 127.0.0.1:5000 with {"status":"ok","players":N}, N from the command line; 404 elsewhere."""
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

PLAYERS = int(sys.argv[1]) if len(sys.argv) > 1 else 0


class Health(BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path != "/health":
            self.send_error(404)
            return
        body = json.dumps({"status": "ok", "players": PLAYERS}).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


HTTPServer(("127.0.0.1", 5000), Health).serve_forever()
