# Stand-in for the app service the updater manages (the API server and its /health endpoint).
# Serves GET /health on 127.0.0.1:<port> with {"status":"Healthy","version":"<v>"}, the payload the
# API serves, where <v> is read once at start from <install dir>/version.txt ("0.0.0" when absent),
# so the version reported is that of the install tree the process was started from.
import http.server
import json
import os
import sys

install_dir, port = sys.argv[1], int(sys.argv[2])
version_file = os.path.join(install_dir, "version.txt")
version = open(version_file, encoding="utf-8").read().strip() if os.path.exists(version_file) else "0.0.0"


class Health(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path != "/health":
            self.send_error(404)
            return
        body = json.dumps({"status": "Healthy", "version": version}).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, format, *args):
        pass


http.server.HTTPServer(("127.0.0.1", port), Health).serve_forever()
