#!/usr/bin/env python3
"""Stand-in for the vendor's versions server (https://files.vendor.example/versions/), for machines
that cannot reach it (see the README).

Serves the JSON file it is given, read again at each request so that a run or a test can change it;
404 while the file does not exist. TLS with the certificate and key given.

Usage: server.py VERSIONS_JSON CERT KEY [ADDRESS] [PORT]   (default 127.0.0.1 443)
"""
import http.server, ssl, sys


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        try:
            with open(self.server.versions, "rb") as f:
                body = f.read()
        except FileNotFoundError:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, format, *args):
        pass


def main(versions, cert, key, address="127.0.0.1", port="443"):
    server = http.server.ThreadingHTTPServer((address, int(port)), Handler)
    server.versions = versions
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()


if __name__ == "__main__":
    if len(sys.argv) < 4:
        sys.exit(__doc__)
    main(*sys.argv[1:])
