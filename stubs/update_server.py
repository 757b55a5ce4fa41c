#!/usr/bin/env python3
"""Stand-in for the update host downloads.example, which can't be reached from here.

It serves the files of FOLDER by the path of the URL asked for, on a loopback port, and prints that port.
AutoUpdate reaches it as its proxy (http_proxy=http://127.0.0.1:PORT), which is asked with the whole URL.

    update_server.py FOLDER [PORT] [hold|cut]

PORT 0, the default, takes a free port. With hold, it sends the headers and half of a file,
and holds the rest back until it is stopped; with cut, it closes the connection after that half.
"""
import os
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        path = os.path.join(sys.argv[1], urlsplit(self.path).path.lstrip("/"))
        if not os.path.isfile(path):
            self.send_error(404)
            return
        with open(path, "rb") as f:
            data = f.read()
        self.send_response(200)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        if sys.argv[3:]:
            self.wfile.write(data[:len(data) // 2])
            self.wfile.flush()
            if "hold" in sys.argv[3:]:
                threading.Event().wait()
            return
        self.wfile.write(data)


server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2]) if len(sys.argv) > 2 else 0), Handler)
server.daemon_threads = True
print(server.server_address[1], flush=True)
server.serve_forever()
