#!/usr/bin/env python3
"""Stands in for the GitHub servers the companion calls: the latest-release API (api.github.com),
release downloads (github.com, objects.githubusercontent.com) and the games manifest
(raw.githubusercontent.com). Serves <root>/<Host>/<path> over HTTPS on 127.0.0.1:443 with the
certificate make-cert.sh wrote; make-release.sh fills the root (default: www/ beside this file).
Usage: serve.py [root]"""
import http.server
import os
import ssl
import sys

here = os.path.dirname(os.path.abspath(__file__))
root = os.path.abspath(sys.argv[1] if len(sys.argv) > 1 else os.path.join(here, "www"))


class ByHost(http.server.SimpleHTTPRequestHandler):
    # The API's answers have no file extension; GitHub sends them as JSON.
    extensions_map = {**http.server.SimpleHTTPRequestHandler.extensions_map, "": "application/json"}

    def translate_path(self, path):
        # basename keeps a forged Host header inside root.
        host = os.path.basename(self.headers.get("Host", "").split(":")[0])
        self.directory = os.path.join(root, host)
        return super().translate_path(path)


context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(os.path.join(here, "tls", "server.crt"), os.path.join(here, "tls", "server.key"))
server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), ByHost)
server.socket = context.wrap_socket(server.socket, server_side=True)
print(f"serving {root} on https://127.0.0.1:443", flush=True)
server.serve_forever()
