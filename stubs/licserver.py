#!/usr/bin/env python3
"""Stand-in for the licence server that LicenseGate asks (XY_LICENSE_URL points it here).
It always refuses: whatever it is asked, it answers that this machine holds no licence, with its
own current time. Serves on 127.0.0.1 at the port given (default 8765; 0 picks a free one) and
prints the port it took."""
import datetime
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Refuse(BaseHTTPRequestHandler):
    def do_GET(self):
        now = datetime.datetime.now(datetime.timezone.utc).strftime('%Y-%m-%dT%H:%M:%SZ')
        body = ('status=none\nmessage=這台電腦沒有授權\nnow=%s\n' % now).encode('utf-8')
        self.send_response(200)
        self.send_header('Content-Type', 'text/plain; charset=utf-8')
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    do_POST = do_GET

    def log_message(self, *args):
        pass


server = HTTPServer(('127.0.0.1', int(sys.argv[1]) if len(sys.argv) > 1 else 8765), Refuse)
print(server.server_port, flush=True)
server.serve_forever()
