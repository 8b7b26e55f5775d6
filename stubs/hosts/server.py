#!/usr/bin/env python3
"""Replacement for the update, file and font hosts (updates.vendor.example,
media-bucket.storage.example, cdn.example), which can't be had here: serves the folder www/ beside
this file over HTTPS on 127.0.0.1 (port as an argument, default 443) with the certificate that
setup.sh made from its local CA. /etc/hosts points the three names here (setup.sh); publish.sh
fills www/. Python 3 standard library only.
"""
import functools
import http.server
import os
import ssl
import sys

HERE = os.path.dirname(os.path.abspath(__file__))


def main():
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 443
    www = os.path.join(HERE, "www")
    os.makedirs(www, exist_ok=True)
    handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=www)
    httpd = http.server.ThreadingHTTPServer(("127.0.0.1", port), handler)
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(os.path.join(HERE, "ca", "server.crt"), os.path.join(HERE, "ca", "server.key"))
    httpd.socket = ctx.wrap_socket(httpd.socket, server_side=True)
    print("hosts replacement on https://127.0.0.1:%d/ serving %s" % (port, www), flush=True)
    httpd.serve_forever()


if __name__ == "__main__":
    main()
