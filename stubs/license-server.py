# Stand-in for the licensing servers (floating leases, sessions, Genesis web API, replication).
# It always refuses: every request gets 403 and a JSON error. Usage: python3 license-server.py [port]
import http.server, json, sys

class Handler(http.server.BaseHTTPRequestHandler):
    def refuse(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        bearer = self.headers.get("Authorization", "").startswith("Bearer ")
        print(f"{self.command} {self.path} bearer={'yes' if bearer else 'no'}", flush=True)
        body = json.dumps({"error": "refused by the licence server stand-in"}).encode()
        self.send_response(403)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    do_GET = do_POST = do_PUT = do_DELETE = refuse

    def log_message(self, *args):
        pass

http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 8081), Handler).serve_forever()
