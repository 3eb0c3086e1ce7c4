#!/usr/bin/env python3
# Stand-in for the phone's end of ValdeLio's control link (the ValdeLio app on the phone, a device).
# It listens on 127.0.0.1:PORT (what the stand-in adb's "forward" answers), says hello, writes
# every touch, key, scroll and cursor event it gets to $VALDELIO_PHONE/control.log, keeps the
# phone's clipboard, and sends it back when asked.
# Usage: phone.py [port]   (default $VALDELIO_PHONE_PORT or 47799)
import json, os, socketserver, sys

root = os.environ.get("VALDELIO_PHONE", "/tmp/valdelio-phone")
port = int(sys.argv[1]) if len(sys.argv) > 1 else int(os.environ.get("VALDELIO_PHONE_PORT", "47799"))
os.makedirs(root, exist_ok=True)
clip = {"text": ""}

class Link(socketserver.StreamRequestHandler):
    def send(self, m): self.wfile.write((json.dumps(m) + "\n").encode()); self.wfile.flush()
    def handle(self):
        self.send({"t": "hello", "name": "Pixel Standin"})
        for line in self.rfile:
            m = json.loads(line)
            if m.get("t") == "clip-set": clip["text"] = m.get("text", "")
            elif m.get("t") == "clip-get": self.send({"t": "clip", "text": clip["text"]})
            with open(os.path.join(root, "control.log"), "a") as f: f.write(json.dumps(m) + "\n")

socketserver.ThreadingTCPServer.allow_reuse_address = True
print("phone control end on 127.0.0.1:%d" % port, flush=True)
socketserver.ThreadingTCPServer(("127.0.0.1", port), Link).serve_forever()
