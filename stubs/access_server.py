#!/usr/bin/env python3
"""Stand-in for the access service, a membership check: it always refuses. HTTPS on localhost;
every request is answered 403 with the error body AccessService reads. It makes a self-signed
certificate for localhost when it starts and has Mono trust it; no key is kept.
Usage: access_server.py PORT"""
import http.server, json, os, ssl, subprocess, sys, tempfile

BODY = json.dumps({"error": "membership_required", "message": "An active membership is required."}).encode()


class Refuse(http.server.BaseHTTPRequestHandler):
    def refuse(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        self.send_response(403)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(BODY)))
        self.end_headers()
        self.wfile.write(BODY)

    do_GET = do_POST = do_PUT = do_DELETE = refuse


with tempfile.TemporaryDirectory() as folder:
    cert, key = os.path.join(folder, "cert.pem"), os.path.join(folder, "key.pem")
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "2", "-subj", "/CN=localhost",
                    "-addext", "subjectAltName=DNS:localhost", "-keyout", key, "-out", cert], check=True, capture_output=True)
    subprocess.run(["cert-sync", "--user", cert], check=True, capture_output=True)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
server = http.server.ThreadingHTTPServer(("localhost", int(sys.argv[1])), Refuse)
server.socket = context.wrap_socket(server.socket, server_side=True)
print("listening", flush=True)
server.serve_forever()
