#!/usr/bin/env python3
# Stand-in for the download site the update check reads (a host, not part of this code): it serves
# the files of FOLDER over HTTPS for downloads.vendor.example, the name the code asks for. Point
# that name at this machine (/etc/hosts: 127.0.0.1 downloads.vendor.example) and let Mono trust
# FOLDER/cert.pem the way stubs/smtp.py's header says. Put the feed at
# FOLDER/downloads/valdelio/latest.json: {"version": ..., "url": ..., "sha256": ..., "size": ...}.
# Usage: feed.py PORT FOLDER   (the code asks port 443)
import functools, http.server, os, ssl, subprocess, sys, time

port, folder = int(sys.argv[1]), sys.argv[2]
os.makedirs(folder, exist_ok=True)
cert, key = os.path.join(folder, "cert.pem"), os.path.join(folder, "key.pem")
if not os.path.exists(cert):
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "30", "-subj", "/CN=ValdeLio feed stand-in %d" % time.time(),
                    "-addext", "subjectAltName=DNS:downloads.vendor.example", "-keyout", key, "-out", cert], check=True, capture_output=True)
tls = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
tls.load_cert_chain(cert, key)
http.server.ThreadingHTTPServer.allow_reuse_address = True
s = http.server.ThreadingHTTPServer(("127.0.0.1", port), functools.partial(http.server.SimpleHTTPRequestHandler, directory=folder))
s.socket = tls.wrap_socket(s.socket, server_side=True)
print("feed stand-in on https://127.0.0.1:%d, files in %s" % (port, folder), flush=True)
s.serve_forever()
