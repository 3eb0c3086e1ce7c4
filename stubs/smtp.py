#!/usr/bin/env python3
# Stand-in for the mail server the alerts go to (a host, not part of this code): it takes mail
# over SMTP with STARTTLS, as ValdeLio's Notifier sends it, and keeps each message as a file.
# Usage: smtp.py PORT FOLDER   - the folder gets cert.pem (self-signed for localhost; Mono trusts
# it after `cat /etc/ssl/certs/ca-certificates.crt FOLDER/cert.pem > roots.pem; cert-sync roots.pem`)
# and one .eml file per message. The alert settings then name SmtpHost localhost and this port.
import os, socketserver, ssl, subprocess, sys, time

port, folder = int(sys.argv[1]), sys.argv[2]
os.makedirs(folder, exist_ok=True)
cert, key = os.path.join(folder, "cert.pem"), os.path.join(folder, "key.pem")
if not os.path.exists(cert):
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "30", "-subj", "/CN=ValdeLio mail stand-in %d" % time.time(),
                    "-addext", "subjectAltName=IP:127.0.0.1,DNS:localhost", "-keyout", key, "-out", cert], check=True, capture_output=True)
tls = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
tls.load_cert_chain(cert, key)
tls.minimum_version = ssl.TLSVersion.TLSv1          # Mono's SmtpClient may offer TLS 1.0 only
tls.set_ciphers("DEFAULT:@SECLEVEL=0")

class Session(socketserver.StreamRequestHandler):
    def say(self, line): self.wfile.write((line + "\r\n").encode()); self.wfile.flush()
    def handle(self):
        self.say("220 localhost stand-in SMTP")
        secure, rcpt, sender = False, [], None
        while True:
            line = self.rfile.readline()
            if not line: return
            cmd = line.decode(errors="replace").strip(); verb = cmd[:4].upper()
            if verb in ("EHLO", "HELO"):
                self.say("250-localhost" if not secure else "250 localhost")
                if not secure: self.say("250 STARTTLS")
            elif verb == "STAR":
                self.say("220 go ahead")
                self.request = tls.wrap_socket(self.request, server_side=True)
                self.rfile, self.wfile = self.request.makefile("rb"), self.request.makefile("wb")
                secure = True
            elif verb == "MAIL": sender = cmd[10:]; rcpt = []; self.say("250 ok")
            elif verb == "RCPT": rcpt.append(cmd[8:]); self.say("250 ok")
            elif verb == "DATA":
                if not secure: self.say("530 STARTTLS first"); continue
                self.say("354 end with .")
                body = []
                while True:
                    l = self.rfile.readline()
                    if not l or l.rstrip(b"\r\n") == b".": break
                    body.append(l)
                name = os.path.join(folder, "%d.eml" % (time.time() * 1000))
                with open(name, "wb") as f: f.write(("X-From: %s\r\nX-To: %s\r\n" % (sender, ",".join(rcpt))).encode() + b"".join(body))
                self.say("250 stored")
            elif verb == "QUIT": self.say("221 bye"); return
            else: self.say("250 ok")

socketserver.ThreadingTCPServer.allow_reuse_address = True
print("SMTP stand-in on 127.0.0.1:%d, mail in %s" % (port, folder), flush=True)
socketserver.ThreadingTCPServer(("127.0.0.1", port), Session).serve_forever()
