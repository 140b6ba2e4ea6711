#!/usr/bin/env python3
"""Stand-in for the RFC 3161 time-stamp server (test use only).

Answers POSTs of application/timestamp-query on loopback with a signed application/timestamp-reply
(with Content-Length), made by handing the query to `openssl ts -reply` with the test TSA
certificate of stubs/pki. Anything else gets 415.
    stubs/tsa/tsa-server.py [port]      (default 8888; 0 picks a free one; prints its URL)
"""
import fcntl
import http.server
import os
import subprocess
import sys
import tempfile

PKI = os.environ.get("ONLINESIGNER_PKI", os.path.expanduser("~/.local/share/onlinesigner-test-pki"))


class TimeStampHandler(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        query = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        if self.headers.get("Content-Type", "").split(";")[0].strip() != "application/timestamp-query":
            self.send_error(415, "expected application/timestamp-query")
            return
        with tempfile.TemporaryDirectory() as work, open(os.path.join(PKI, ".tsa-lock"), "w") as lock:
            with open(os.path.join(work, "query.tsq"), "wb") as f:
                f.write(query)
            fcntl.flock(lock, fcntl.LOCK_EX)  # openssl counts the serial in a file of the PKI
            done = subprocess.run(["openssl", "ts", "-reply", "-config", os.path.join(PKI, "ca.cnf"),
                                   "-queryfile", "query.tsq", "-out", "reply.tsr"], cwd=work, capture_output=True)
            if done.returncode != 0:
                self.send_error(400, done.stderr.decode(errors="replace").strip()[:200])
                return
            with open(os.path.join(work, "reply.tsr"), "rb") as f:
                reply = f.read()
        self.send_response(200)
        self.send_header("Content-Type", "application/timestamp-reply")
        self.send_header("Content-Length", str(len(reply)))
        self.end_headers()
        self.wfile.write(reply)

    def log_message(self, fmt, *args):
        sys.stderr.write("tsa: " + fmt % args + "\n")


if __name__ == "__main__":
    server = http.server.HTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 8888), TimeStampHandler)
    print("http://127.0.0.1:%d/" % server.server_address[1], flush=True)
    server.serve_forever()
