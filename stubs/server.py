#!/usr/bin/env python3
"""Stand-in for the clients' update server, reached as an HTTP proxy (http_proxy=http://127.0.0.1:PORT).
server.py PORT VERSION FILE: announces VERSION with FILE as its installer; prints the port it listens on (PORT 0: a free one)."""
import hashlib, http.server, json, sys

version, data = sys.argv[2], open(sys.argv[3], "rb").read()
token = hashlib.md5(data).hexdigest()


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        path = self.path.split("?")[0]
        if path.endswith(("/Home/WindowsClient/version", "/Home/WindowsClient/agentVersion")):
            url = "http://%s/download/%s.exe" % (self.headers["Host"], token)
            body = json.dumps({"new": {"version": version, "token": token, "url": url}}).encode()
        elif path.endswith("/download/%s.exe" % token):
            body = data
        else:
            return self.send_error(404)
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


server = http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
print(server.server_port, flush=True)
server.serve_forever()
