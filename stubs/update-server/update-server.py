#!/usr/bin/env python3
"""Stand-in for the update server (test use only): a plain HTTP file server on 127.0.0.1.

    update-server.py prepare FOLDER VERSION FILE...   fills FOLDER with the version file (version.v)
        and the update folder (update/) holding the files, the version file and their list
        (update.udp: root with releasedate, one child per file with name, type and checksum =
        Base64 MD5)
    update-server.py serve FOLDER [PORT]               serves FOLDER (port 8890; 0 picks a free
        one; prints its URL)
"""
import base64
import datetime
import functools
import hashlib
import http.server
import os
import shutil
import sys
from xml.sax.saxutils import quoteattr


def prepare(folder, version, files):
    update = os.path.join(folder, "update")
    os.makedirs(update, exist_ok=True)
    with open(os.path.join(folder, "version.v"), "w") as f:
        f.write(version)
    lines = ['<udp releasedate=%s>' % quoteattr(datetime.date.today().isoformat())]
    for path in files + [os.path.join(folder, "version.v")]:
        shutil.copy(path, update)
        name, ext = os.path.splitext(os.path.basename(path))
        with open(path, "rb") as f:
            checksum = base64.b64encode(hashlib.md5(f.read()).digest()).decode()
        lines.append('  <file name=%s type=%s checksum=%s />' % (quoteattr(name), quoteattr(ext[1:]), quoteattr(checksum)))
    lines.append("</udp>")
    with open(os.path.join(update, "update.udp"), "w") as f:
        f.write("\n".join(lines) + "\n")


def serve(folder, port):
    handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=folder)
    server = http.server.ThreadingHTTPServer(("127.0.0.1", port), handler)
    print("http://127.0.0.1:%d/" % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    if len(sys.argv) >= 4 and sys.argv[1] == "prepare":
        prepare(sys.argv[2], sys.argv[3], sys.argv[4:])
    elif len(sys.argv) in (3, 4) and sys.argv[1] == "serve":
        serve(sys.argv[2], int(sys.argv[3]) if len(sys.argv) == 4 else 8890)
    else:
        sys.exit(__doc__)
