#!/usr/bin/env python3
"""Stand-in for the Exchange server that EWS2File reads, and for the Azure AD sign-in that MSAL asks:
neither is the real thing, only for tries and tests.

python3 stubs/exchange_standin.py --port P --mailbox DIR --user U --password PW [--windows]
serves DIR over HTTPS on localhost: one sub-folder per mail folder, named as the WellKnownFolderName
(Inbox, DeletedItems, ...), one .eml file a mail. It answers the JSON calls of
stubs/Microsoft.Exchange.WebServices, the replacement of the EWS Managed API, at any path.
It takes Basic credentials, a Bearer token that its sign-in issued (user realm and token calls of MSAL's
username/password flow, with the authority https://localhost:P/TENANT), or with --windows, standing in
for integrated Windows sign-in, a call that carries no credentials.
Its self-signed certificate for CN=localhost is made once, beside this file, and put into Mono's store.
"""
import argparse, base64, email, email.policy, json, os, shutil, ssl, subprocess, time, uuid
from urllib.parse import parse_qsl, unquote
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
CERT, KEY = os.path.join(HERE, 'standin.pem'), os.path.join(HERE, 'standin.key')
subscriptions = {}  # id -> {folder: names of the mails already there or reported}
tokens = set()


def folder(name):
    return a.mailbox if name == 'MsgFolderRoot' else os.path.join(a.mailbox, name)


def mails(name):
    d = folder(name)
    return sorted(f for f in os.listdir(d) if f.endswith('.eml')) if os.path.isdir(d) else []


def address(header):  # None for a mail that has no such header
    found = header.addresses[0] if header and header.addresses else None
    return {'Name': found.display_name, 'Address': found.addr_spec} if found else None


def find_items(r):  # r['After'] as EWS dates travel in the JSON, /Date(ms)/; a mail's received time is its file's
    d, after = folder(r['Folder']), int(r['After'][6:-2])
    found = sorted((os.stat(os.path.join(d, f)).st_mtime_ns // 1000000, f) for f in mails(r['Folder']))
    found = [(t, f) for t, f in (found if r['Ascending'] else found[::-1]) if t > after]
    return [{'Id': r['Folder'] + '/' + f, 'DateTimeReceived': f'/Date({t})/'} for t, f in found][:r['Max']]


def item(r):
    with open(os.path.join(a.mailbox, r['Id']), 'rb') as f:
        m = email.message_from_binary_file(f, policy=email.policy.default)
    body = m.get_body(('plain', 'html') if r['BodyType'] == 'Text' else ('html', 'plain'))
    return {'Id': r['Id'], 'Sender': address(m['From']), 'ReceivedBy': address(m['To']), 'Subject': m['Subject'] or '',
            'Body': {'Text': body.get_content() if body else ''},
            'InternetMessageHeaders': [{'Name': k, 'Value': str(v)} for k, v in m.items()]}


def delete(r):
    path = os.path.join(a.mailbox, r['Id'])
    if r['Mode'] == 'HardDelete':
        os.remove(path)
    else:
        to = folder('DeletedItems' if r['Mode'] == 'MoveToDeletedItems' else 'RecoverableItemsDeletions')
        os.makedirs(to, exist_ok=True)
        shutil.move(path, os.path.join(to, os.path.basename(path)))
    return {}


def subscribe(r):
    sid = uuid.uuid4().hex
    subscriptions[sid] = {name: set(mails(name)) for name in r['Folders']}
    return {'Id': sid}


def events(r):  # waits up to 20 s for new mail
    for _ in range(40):
        new = [name + '/' + f for name, seen in subscriptions[r['Id']].items() for f in mails(name) if f not in seen]
        if new:
            for i in new:
                subscriptions[r['Id']][os.path.dirname(i)].add(os.path.basename(i))
            return new
        time.sleep(0.5)
    return []


OPS = {
    'FindFolders': lambda r: [{'DisplayName': d} for d in sorted(os.listdir(folder(r['Folder'])))
                              if os.path.isdir(os.path.join(folder(r['Folder']), d))][:r['Max']],
    'FindItems': find_items,
    'GetItem': item,
    'Delete': delete,
    'Subscribe': subscribe,
    'GetEvents': events,
    'Unsubscribe': lambda r: subscriptions.pop(r['Id']) and {},
}


def authorized(header):
    if header is None:
        return a.windows
    return header == 'Basic ' + base64.b64encode(f'{a.user}:{a.password}'.encode()).decode() or header.startswith('Bearer ') and header[7:] in tokens


def b64(data):
    return base64.urlsafe_b64encode(json.dumps(data).encode()).decode().rstrip('=')


def token(tenant, form):
    if form.get('username') != a.user or form.get('password') != a.password:
        return 400, {'error': 'invalid_grant', 'error_description': 'Error validating credentials: invalid username or password.'}
    uid, access_token = str(uuid.uuid4()), uuid.uuid4().hex
    tokens.add(access_token)
    claims = {'aud': form['client_id'], 'iss': f'https://localhost:{a.port}/{tenant}/v2.0', 'tid': tenant, 'oid': uid,
              'preferred_username': a.user, 'sub': uid}
    return 200, {'token_type': 'Bearer', 'access_token': access_token, 'expires_in': 3600, 'scope': form['scope'],
                 'id_token': b64({'alg': 'none', 'typ': 'JWT'}) + '.' + b64(claims) + '.', 'client_info': b64({'uid': uid, 'utid': tenant})}


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, out):
        data = json.dumps(out).encode()
        self.send_response(status)
        self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):  # the user realm: /common/userrealm/<user>
        user = unquote(self.path.split('?')[0].split('/')[-1])
        self.answer(200, {'ver': '1.0', 'account_type': 'Managed', 'domain_name': user.split('@')[-1],
                          'cloud_instance_name': 'localhost', 'cloud_audience_urn': 'urn:federation:MicrosoftOnline'})

    def do_POST(self):
        data = self.rfile.read(int(self.headers['Content-Length']))
        if self.path.endswith('/oauth2/v2.0/token'):
            return self.answer(*token(self.path.split('/')[1], dict(parse_qsl(data.decode()))))
        r = json.loads(data)
        if not authorized(self.headers.get('Authorization')):
            return self.answer(401, {'Error': 'Unauthorized'})
        try:
            self.answer(200, OPS[r['Op']](r))
        except Exception as e:
            self.answer(500, {'Error': repr(e)})


p = argparse.ArgumentParser()
for name in ('--port', '--mailbox', '--user', '--password'):
    p.add_argument(name, required=True, type=int if name == '--port' else str)
p.add_argument('--windows', action='store_true')
a = p.parse_args()
if not os.path.exists(CERT):
    subprocess.run(['openssl', 'req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-days', '3650', '-subj', f'/CN=localhost/O=Exchange stand-in {uuid.uuid4().hex}',
                    '-addext', 'subjectAltName=DNS:localhost', '-keyout', KEY, '-out', CERT], check=True, capture_output=True)
    subprocess.run(['cert-sync', '--user', CERT], check=True, capture_output=True)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(CERT, KEY)
server = ThreadingHTTPServer(('localhost', a.port), Handler)
server.socket = context.wrap_socket(server.socket, server_side=True)
print(f'Exchange stand-in: https://localhost:{a.port}/EWS/Exchange.asmx serves {a.mailbox}', flush=True)
server.serve_forever()
