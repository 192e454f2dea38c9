#!/usr/bin/env python3
"""Stand-in for the mail server (not available here): an SMTP sink on 127.0.0.1:$SMTP_PORT (default 2525) that accepts
every message and stores it, envelope and data, as a file in the folder $SMTP_DIR."""
import json, os, socketserver, time

SMTP_DIR = os.environ.get("SMTP_DIR", "/tmp/valrelio-stubs/mail")


class Session(socketserver.StreamRequestHandler):
    def say(self, line):
        self.wfile.write((line + "\r\n").encode())

    def handle(self):
        self.say("220 localhost stand-in SMTP")
        sender, recipients = None, []
        while line := self.rfile.readline():
            command = line.decode("utf-8", "replace").strip()
            verb = command[:4].upper()
            if verb in ("EHLO", "HELO"):
                self.say("250 localhost")
            elif verb == "MAIL":
                sender, recipients = command[10:].strip(" <>"), []
                self.say("250 OK")
            elif verb == "RCPT":
                recipients.append(command[8:].strip(" <>"))
                self.say("250 OK")
            elif verb == "DATA":
                self.say("354 End data with <CR><LF>.<CR><LF>")
                lines = []
                while (l := self.rfile.readline()) not in (b".\r\n", b".\n", b""):
                    lines.append(l.decode("utf-8", "replace")[1:] if l.startswith(b"..") else l.decode("utf-8", "replace"))
                os.makedirs(SMTP_DIR, exist_ok=True)
                name = os.path.join(SMTP_DIR, "%d-%d.json" % (time.time_ns(), len(os.listdir(SMTP_DIR))))
                with open(name, "w", encoding="utf-8") as f:
                    json.dump({"from": sender, "to": recipients, "data": "".join(lines)}, f, ensure_ascii=False)
                self.say("250 OK stored")
            elif verb == "QUIT":
                self.say("221 Bye")
                return
            else:
                self.say("250 OK")


if __name__ == "__main__":
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    socketserver.ThreadingTCPServer(("127.0.0.1", int(os.environ.get("SMTP_PORT", "2525"))), Session).serve_forever()
