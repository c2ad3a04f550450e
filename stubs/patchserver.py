#!/usr/bin/env python3
"""Stand-in for the game's patch server, which can't be had here.

python3 stubs/patchserver.py FOLDER PORT VERSION serves on 127.0.0.1:PORT:
GET /patchlist.json builds the manifest from every file under FOLDER at that moment;
any other GET serves that file from FOLDER.
"""
import hashlib, http.server, json, os, sys
from functools import partial

folder, port, version = sys.argv[1], int(sys.argv[2]), sys.argv[3]


def manifest():
    files = []
    for top, _, names in os.walk(folder):
        for name in sorted(names):
            full = os.path.join(top, name)
            with open(full, "rb") as f:
                data = f.read()
            files.append({"path": os.path.relpath(full, folder).replace(os.sep, "/"),
                          "size": len(data), "hash": hashlib.sha256(data).hexdigest()})
    return {"version": version, "baseUrl": f"http://127.0.0.1:{port}/", "files": files}


class Handler(http.server.SimpleHTTPRequestHandler):
    def do_GET(self):
        if self.path != "/patchlist.json":
            return super().do_GET()
        body = json.dumps(manifest()).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


http.server.ThreadingHTTPServer(("127.0.0.1", port), partial(Handler, directory=folder)).serve_forever()
