# Stand-in for the archive/update server of CropArchive (python3 standard library only, loopback).
"""Serves the calls of src/CropArchive/Uploader.cs and ClientUpdater.cs on 127.0.0.1:

  GET  /api/ping                                 -> {Ok, Name, AllowUpload}
  POST /api/token     {Machine, Customer}         -> {Ok, Token, Expire, AllowUpload}   one token per machine
  POST /api/heartbeat {Machine, Customer, Version} -> {Ok, AllowUpload}               kept in heartbeats.jsonl
  POST /api/upload?meta=<JSON>, header X-Token, body = the file
                                                  -> {Ok, AllowUpload}  stores <dir>/<machine>/<time>_<file> + .json
  GET  /api/update                                -> the JSON of --update (Version, Url, Notes), read on each call

usage: python3 stubs/archive_server.py PORT --dir FOLDER [--update update.json] [--paused] [--token-days N]
"""
import argparse, datetime, json, os, re, secrets, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs

ap = argparse.ArgumentParser()
ap.add_argument('port', type=int)
ap.add_argument('--dir', required=True, help='folder for uploads, tokens and heartbeats')
ap.add_argument('--update', help='JSON file with the update answer: {"Version", "Url", "Notes"}')
ap.add_argument('--paused', action='store_true', help='answer AllowUpload=false and refuse uploads (tokens and heartbeats still kept)')
ap.add_argument('--token-days', type=float, default=30)
args = ap.parse_args()
os.makedirs(args.dir, exist_ok=True)
TOKENS = os.path.join(args.dir, 'tokens.json')
lock = threading.Lock()
FMT = '%Y-%m-%d %H:%M:%S'


def now():
    return datetime.datetime.now()


def load_tokens():
    try:
        with open(TOKENS, encoding='utf-8') as f:
            return json.load(f)
    except (OSError, ValueError):
        return {}


class Handler(BaseHTTPRequestHandler):
    def reply(self, obj, code=200):
        obj.setdefault('AllowUpload', not args.paused)
        data = json.dumps(obj, ensure_ascii=False).encode('utf-8')
        self.send_response(code)
        self.send_header('Content-Type', 'application/json; charset=utf-8')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        return self.rfile.read(int(self.headers.get('Content-Length') or 0))

    def do_GET(self):
        path = urlsplit(self.path).path
        if path == '/api/ping':
            self.reply({'Ok': True, 'Name': 'archive stub'})
        elif path == '/api/update' and args.update:
            with open(args.update, encoding='utf-8-sig') as f:
                self.reply(json.load(f))
        else:
            self.reply({'Ok': False, 'Error': 'not found'}, 404)

    def do_POST(self):
        url = urlsplit(self.path)
        data = self.body()
        if url.path == '/api/token':
            req = json.loads(data or b'{}')
            machine = req.get('Machine') or ''
            if not machine:
                return self.reply({'Ok': False, 'Error': '缺少机器码'})
            with lock:
                tokens = load_tokens()
                t = tokens.get(machine)
                if not t or t['Expire'] < now().strftime(FMT):
                    expire = now() + datetime.timedelta(days=args.token_days)
                    t = tokens[machine] = {'Token': secrets.token_hex(16), 'Expire': expire.strftime(FMT),
                                           'Customer': req.get('Customer', '')}
                    with open(TOKENS, 'w', encoding='utf-8') as f:
                        json.dump(tokens, f, ensure_ascii=False, indent=1)
            self.reply({'Ok': True, 'Token': t['Token'], 'Expire': t['Expire']})
        elif url.path == '/api/heartbeat':
            req = json.loads(data or b'{}')
            req['Time'] = now().strftime(FMT)
            with lock, open(os.path.join(args.dir, 'heartbeats.jsonl'), 'a', encoding='utf-8') as f:
                f.write(json.dumps(req, ensure_ascii=False) + '\n')
            self.reply({'Ok': True})
        elif url.path == '/api/upload':
            meta = json.loads(parse_qs(url.query).get('meta', ['{}'])[0])
            machine = meta.get('Machine') or ''
            t = load_tokens().get(machine)
            if not t or t['Token'] != self.headers.get('X-Token') or t['Expire'] < now().strftime(FMT):
                return self.reply({'Ok': False, 'Error': '令牌无效或已过期'}, 401)
            if args.paused:
                return self.reply({'Ok': False, 'Error': '服务器暂停上传'})
            folder = os.path.join(args.dir, re.sub(r'[^\w.-]', '_', machine))
            os.makedirs(folder, exist_ok=True)
            name = now().strftime('%Y%m%d-%H%M%S-%f_') + os.path.basename(meta.get('File') or 'upload.nc')
            with open(os.path.join(folder, name), 'wb') as f:
                f.write(data)
            meta['Received'] = now().strftime(FMT)
            meta['Stored'] = len(data)
            with open(os.path.join(folder, name + '.json'), 'w', encoding='utf-8') as f:
                json.dump(meta, f, ensure_ascii=False, indent=1)
            self.reply({'Ok': True})
        else:
            self.reply({'Ok': False, 'Error': 'not found'}, 404)


print('archive stub on http://127.0.0.1:%d  dir=%s  paused=%s' % (args.port, args.dir, args.paused), flush=True)
ThreadingHTTPServer(('127.0.0.1', args.port), Handler).serve_forever()
