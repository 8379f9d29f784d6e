#!/usr/bin/env python3
"""Stand-in for the Android guest's local service and for the cloud.

Usage: server.py PORT DIR. Answers GET with the files in DIR; logs each POST's path
and body to stdout and answers 200."""
import functools
import http.server
import sys


class Handler(http.server.SimpleHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get('Content-Length', 0)))
        print('POST', self.path, body.decode(), flush=True)
        self.send_response(200)
        self.end_headers()


handler = functools.partial(Handler, directory=sys.argv[2])
http.server.ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1])), handler).serve_forever()
