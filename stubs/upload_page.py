"""Stand-in for the backup service's upload page, which cannot be had here.

GET /upload?slot=S&file=F&name=N (the settings' WEB> line) looks for F, sent by FTP, in the
folder INCOMING, moves it to SLOTS/S/N and answers "OK."; when F is not there it answers an
error line naming it. Bound to 127.0.0.1.

Usage: upload_page.py PORT INCOMING SLOTS
"""
import os
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlsplit

port, incoming, slots = int(sys.argv[1]), sys.argv[2], sys.argv[3]


class UploadPage(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        query = {key: values[0] for key, values in parse_qs(url.query).items()}
        if url.path != '/upload' or not {'slot', 'file', 'name'} <= query.keys():
            self.send_error(404)
            return
        source = os.path.join(incoming, os.path.basename(query['file']))
        if os.path.isfile(source):
            folder = os.path.join(slots, os.path.basename(query['slot']))
            os.makedirs(folder, exist_ok=True)
            os.replace(source, os.path.join(folder, os.path.basename(query['name'])))
            answer = 'OK.'
        else:
            answer = 'ERROR: %s was not received.' % query['file']
        body = (answer + '\r\n').encode()
        self.send_response(200)
        self.send_header('Content-Type', 'text/plain')
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)


HTTPServer(('127.0.0.1', port), UploadPage).serve_forever()
