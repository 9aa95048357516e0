#!/usr/bin/env python3
"""Stand-in for the central SCD web server, which is not part of this repository.

    python3 stubs/scd_server.py PORT DATA_DIR

Listens on 127.0.0.1 (PORT 0 picks a free port) and prints the port. API/getsettingsMULTI.php
answers with DATA_DIR/<name>.txt for the name whose MD5 is the query's t, 404 when there is no
such file. Every other API/ or api/ call is appended to DATA_DIR/received.log (method, path, query,
body) and answered OK; api/SendUpdateBegin and api/SendUpdateEnd answer with a reply starting
with Array. Any other GET serves that file from DATA_DIR.
"""
import hashlib
import os
import sys
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

NAMES = ('all_modules', 'devices_list', 'all_gzt', 'door_ts', 'userInfoBatch', 'getSlavesInfo')
DATA_DIR = ''


class Handler(BaseHTTPRequestHandler):
    def reply(self, status, body):
        self.send_response(status)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def data_file(self, name):
        path = os.path.realpath(os.path.join(DATA_DIR, name))
        return path if path.startswith(os.path.realpath(DATA_DIR) + os.sep) and os.path.isfile(path) else None

    def answer(self, method):
        url = urllib.parse.urlsplit(self.path)
        path = urllib.parse.unquote(url.path).lstrip('/')
        body = self.rfile.read(int(self.headers.get('Content-Length') or 0)).decode('utf-8', 'replace')
        if path == 'API/getsettingsMULTI.php':
            t = urllib.parse.parse_qs(url.query).get('t', [''])[0]
            for name in NAMES:
                file = self.data_file(name + '.txt')
                if hashlib.md5(name.encode()).hexdigest() == t and file:
                    with open(file, 'rb') as f:
                        return self.reply(200, f.read())
            return self.reply(404, b'Not found')
        if path.startswith(('API/', 'api/')):
            with open(os.path.join(DATA_DIR, 'received.log'), 'a', encoding='utf-8') as log:
                log.write('%s %s %s %s\n' % (method, url.path, url.query, body.replace('\n', '\\n')))
            if path.startswith(('api/SendUpdateBegin/', 'api/SendUpdateEnd/')):
                return self.reply(200, b'Array\n(\n    [result] => OK\n)\n')
            return self.reply(200, b'OK')
        file = self.data_file(path)
        if method == 'GET' and file:
            with open(file, 'rb') as f:
                return self.reply(200, f.read())
        self.reply(404, b'Not found')

    def do_GET(self):
        self.answer('GET')

    def do_POST(self):
        self.answer('POST')


def main():
    global DATA_DIR
    DATA_DIR = sys.argv[2]
    server = ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1])), Handler)
    print(server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == '__main__':
    main()
