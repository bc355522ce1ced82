#!/usr/bin/env python3
"""Stand-in for the launcher's update host (updates.launcher.example) and the game's resource host
(resources.download.minecraft.net): a static HTTPS server on 127.0.0.1:443 serving the files of
stubs/www/<host>/<path> as they are. Usage: server.py FOLDER; it first makes a certificate for both
host names in FOLDER/cert.pem, then prints "ready"."""
import http.server, os, ssl, subprocess, sys

HOSTS = ["updates.launcher.example", "resources.download.minecraft.net"]
WWW = os.path.join(os.path.dirname(os.path.abspath(__file__)), "www")
cert, key = os.path.join(sys.argv[1], "cert.pem"), os.path.join(sys.argv[1], "key.pem")
subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "2", "-subj", "/CN=" + HOSTS[0],
                "-addext", "subjectAltName=" + ",".join("DNS:" + host for host in HOSTS), "-keyout", key, "-out", cert],
               check=True, capture_output=True)


class Files(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        host = (self.headers.get("Host") or "").split(":")[0]
        parts = self.path.split("?")[0].split("/")[1:]
        path = os.path.join(WWW, host, *parts)
        if host not in HOSTS or any(part in ("", ".", "..") for part in parts) or not os.path.isfile(path):
            self.send_error(404)
            return
        with open(path, "rb") as file:
            data = file.read()
        self.send_response(200)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), Files)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
server.socket = context.wrap_socket(server.socket, server_side=True)
print("ready", flush=True)
server.serve_forever()
