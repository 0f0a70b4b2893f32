#!/usr/bin/env python3
"""Stand-in for the launcher's update server and its two mirrors (updates.example, mirror1.example, mirror2.example).

Serves the files of the folder it is given over https on port 443, and computes the API's answers
from them: launcher/loader.<type> is the loader, the one launcher/*.jar the launcher, and each launcher/bundle-ID
folder a bundle, whose do_not_*.txt files are its filters and not part of its files.
Usage: server.py FOLDER CERTIFICATE KEY"""
import hashlib
import http.server
import json
import os
import ssl
import sys
import urllib.parse

FILTERS = ('do_not_delete.txt', 'do_not_update.txt', 'do_not_download.txt')
root = os.path.realpath(sys.argv[1])


def sha1(path):
    with open(path, 'rb') as f:
        return hashlib.sha1(f.read()).hexdigest()


def bundle_index(bundle_id):
    base = os.path.join(root, 'launcher', 'bundle-' + bundle_id)
    if '/' in bundle_id or not os.path.isdir(base):
        return None
    index = {'dirs': [], 'files': {}}
    for folder, dirs, files in os.walk(base):
        relative = os.path.relpath(folder, base).replace(os.sep, '/')
        prefix = '' if relative == '.' else relative + '/'
        index['dirs'] += [prefix + d for d in sorted(dirs)]
        for name in sorted(files):
            if prefix or name not in FILTERS:
                path = os.path.join(folder, name)
                index['files'][prefix + name] = {'hash': sha1(path), 'size': os.path.getsize(path)}
    return index


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        query = dict(urllib.parse.parse_qsl(url.query))
        if url.path == '/api/launcher/getLoaderVersion':
            self.send_json(self.remote_file('launcher/loader.' + query.get('type', '')))
        elif url.path == '/api/launcher/getLauncherVersion':
            jars = sorted(n for n in os.listdir(os.path.join(root, 'launcher')) if n.endswith('.jar'))
            self.send_json(self.remote_file('launcher/' + jars[-1]) if jars else None)
        elif url.path == '/api/bundle/getBundleIndex':
            self.send_json(bundle_index(query.get('id', '')))
        else:
            path = os.path.realpath(os.path.join(root, urllib.parse.unquote(url.path).lstrip('/')))
            if not path.startswith(root + os.sep) or not os.path.isfile(path):
                return self.send_error(404)
            with open(path, 'rb') as f:
                self.send_body(f.read(), 'application/octet-stream')

    def remote_file(self, name):
        path = os.path.join(root, name)
        if '..' in name or not os.path.isfile(path):
            return None
        return {'size': os.path.getsize(path), 'hash': sha1(path),
                'url': 'https://%s/%s' % (self.headers['Host'], urllib.parse.quote(name))}

    def send_json(self, value):
        if value is None:
            return self.send_error(404)
        self.send_body(json.dumps(value).encode(), 'application/json')

    def send_body(self, body, content_type):
        self.send_response(200)
        self.send_header('Content-Type', content_type)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)


server = http.server.ThreadingHTTPServer(('127.0.0.1', 443), Handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(sys.argv[2], sys.argv[3])
server.socket = context.wrap_socket(server.socket, server_side=True)
print('Serving %s on port 443' % root, flush=True)
server.serve_forever()
