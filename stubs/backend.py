#!/usr/bin/env python3
"""Stand-in for the business backend that Business (src/Business.cs) posts to: accounts, codes,
sessions, activation, packages and audit records, kept in memory. HTTPS on loopback only, with a
certificate for localhost signed by a CA made on first start and added to Mono's trust (cert-sync).
Codes are written to MAILBOX/<email>.<purpose> and printed.
Usage: backend.py PORT STATE_DIR"""
import json, os, re, secrets, ssl, subprocess, sys, threading, time, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

port, state = int(sys.argv[1]), os.path.abspath(sys.argv[2])
mailbox = os.path.join(state, 'mailbox')
lock = threading.Lock()
users, by_id, sessions, codes, sent, packages, audit = {}, {}, {}, {}, {}, {}, []

class Refused(Exception):
    def __init__(self, code, status=400): self.code, self.status = code, status

def password_rule(body):
    password = body.get('password', '')
    if not (8 <= len(password) <= 128 and re.search('[A-Za-z]', password) and re.search('[0-9]', password)): raise Refused('password_length')
    if password != body.get('confirmPassword'): raise Refused('password_mismatch')
    return password

def take_code(email, purpose, code):
    entry = codes.get((email, purpose))
    if not entry or entry[1] < time.time() or not secrets.compare_digest(entry[0], str(code)): raise Refused('invalid_or_expired_code')
    del codes[(email, purpose)]

def signed_in(user):
    token = secrets.token_urlsafe(32)
    sessions[token] = user['userId']
    return dict({k: user[k] for k in ('userId', 'account')}, token=token, orgCode='QV-ORG', orgKey=user['orgKey'], authCode=user['authCode'],
                appId='YOUR_APP_ID', qdnsUrl='https://cmsp.zdxlz.com:8552', activation=user['activation'])

def code(body, user, token):
    email, purpose = body.get('email', ''), body.get('purpose', 'signup')
    if not re.fullmatch(r'[^@\s]+@[^@\s]+\.[^@\s]+', email) or purpose not in ('signup', 'reset'): raise Refused('invalid_email')
    if sent.get((email, purpose), 0) > time.time() - 20: raise Refused('rate_limited', 429)
    sent[(email, purpose)] = time.time()
    value = '%06d' % secrets.randbelow(1000000)
    codes[(email, purpose)] = (value, time.time() + 600)
    os.makedirs(mailbox, exist_ok=True)
    with open(os.path.join(mailbox, email + '.' + purpose), 'w') as f: f.write(value)
    print('code for %s (%s): %s' % (email, purpose, value), flush=True)
    return {}

def login(body, user, token):
    purpose, email = body.get('purpose'), body.get('email', '')
    if purpose == 'change':
        if user is None: raise Refused('unauthorized', 401)
        if not secrets.compare_digest(user['password'], body.get('oldPassword', '')): raise Refused('invalid_credentials')
        user['password'] = password_rule(body)
        return {}
    if purpose == 'reset':
        take_code(email, 'reset', body.get('code'))
        password = password_rule(body)
        if email not in users: raise Refused('invalid_credentials')
        users[email]['password'] = password
        return {}
    if 'code' in body:
        take_code(email, 'signup', body['code'])
        password = password_rule(body)
        if email in users: raise Refused('password_already_set')
        user = dict(email=email, password=password, userId=str(uuid.uuid4()), account='qv' + secrets.token_hex(8),
                    orgKey=secrets.token_hex(16), authCode=secrets.token_hex(8), activation='unverified')
        users[email] = by_id[user['userId']] = user
    found = users.get(email)
    if not found or not secrets.compare_digest(found['password'], body.get('password', '')): raise Refused('invalid_credentials')
    return signed_in(found)

def report(body, user, token):
    if 'fileId' in body:
        package = packages.get(body['fileId'])
        if not package or package['recipient'] != user['userId'] or body.get('event') not in ('opened', 'failed'): raise Refused('access_denied', 403)
        audit.append(dict(fileId=body['fileId'], userId=user['userId'], event=body['event'], time=time.time()))
        print('audit %s %s by %s' % (body['fileId'], body['event'], user['email']), flush=True)
        return {}
    if body.get('activation') != 'status': user['activation'] = 'verified' if body.get('activation') == 'joined' else 'unverified'
    return {'activation': user['activation']}

def recipient(body, user, token):
    found = users.get(body.get('email', ''))
    if not found: raise Refused('unknown_recipient', 404)
    return {'userId': found['userId'], 'account': found['account']}

def publish(body, user, token):
    if body.get('recipientId') not in by_id: raise Refused('unknown_recipient', 404)
    source = body.get('sourceId')
    if source is not None and not (source in packages and packages[source]['owner'] == packages[source]['recipient'] == user['userId']): raise Refused('private_source_required', 403)
    if body.get('fileId') in packages or not re.fullmatch('[0-9a-f]{64}', body.get('sha256', '')): raise Refused('invalid_package')
    packages[body['fileId']] = dict(owner=user['userId'], recipient=body['recipientId'], sha256=body['sha256'], source=source)
    return {}

def authorize(body, user, token):
    package = packages.get(body.get('fileId'))
    if not package or package['recipient'] != user['userId'] or package['sha256'] != body.get('sha256'): raise Refused('access_denied', 403)
    return {}

def logout(body, user, token):
    del sessions[token]
    return {}

# Endpoint: (handler, needs a token). login takes a token only for a password change.
endpoints = {'code': (code, False), 'login': (login, False), 'report': (report, True), 'recipient': (recipient, True),
             'publish': (publish, True), 'authorize': (authorize, True), 'logout': (logout, True)}

class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        status, answer = 200, {}
        try:
            name = self.path[len('/production/'):] if self.path.startswith('/production/') else ''
            if name not in endpoints: raise Refused('not_found', 404)
            body = json.loads(self.rfile.read(int(self.headers.get('Content-Length', 0))) or b'{}')
            if not isinstance(body, dict): raise Refused('invalid_request')
            handler, needs_token = endpoints[name]
            header = self.headers.get('Authorization', '')
            token = header[len('Bearer '):] if header.startswith('Bearer ') else None
            with lock:
                if (token or needs_token) and token not in sessions: raise Refused('unauthorized', 401)
                answer = handler(body, by_id[sessions[token]] if token else None, token)
        except Refused as refused: status, answer = refused.status, {'error': refused.code}
        except (ValueError, KeyError): status, answer = 400, {'error': 'invalid_request'}
        data = json.dumps(answer).encode()
        self.send_response(status)
        self.send_header('Content-Type', 'application/json; charset=utf-8')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

def certificate():
    """Makes a CA and a certificate for localhost once, and adds the CA to Mono's trust."""
    os.makedirs(state, exist_ok=True)
    ca, key, cert = (os.path.join(state, n) for n in ('ca.pem', 'key.pem', 'cert.pem'))
    if not os.path.exists(cert):
        run = lambda *a: subprocess.run(['openssl', *a], check=True, capture_output=True)
        run('req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-days', '3650', '-subj', '/CN=QuantumVault test CA ' + secrets.token_hex(4), '-keyout', ca + '.key', '-out', ca)
        run('req', '-newkey', 'rsa:2048', '-nodes', '-subj', '/CN=localhost', '-keyout', key, '-out', cert + '.csr')
        with open(cert + '.ext', 'w') as f: f.write('subjectAltName=DNS:localhost\nbasicConstraints=CA:FALSE\nextendedKeyUsage=serverAuth\n')
        run('x509', '-req', '-in', cert + '.csr', '-CA', ca, '-CAkey', ca + '.key', '-CAcreateserial', '-days', '3650', '-extfile', cert + '.ext', '-out', cert)
    subprocess.run(['cert-sync', '--quiet', '--user', ca], check=True)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    return context

if __name__ == '__main__':
    server = ThreadingHTTPServer(('127.0.0.1', port), Handler)
    server.socket = certificate().wrap_socket(server.socket, server_side=True)
    print('backend stand-in on https://localhost:%d/production/' % port, flush=True)
    server.serve_forever()
