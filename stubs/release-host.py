"""Stand-in for the release host https://app.installer.example/: publishes the built setup in
OUT/downloads as a release signed with stubs/release-key.xml, then serves /downloads/ over HTTPS
on port 443 with OUT/tls.crt. Usage: release-host.py OUT VERSION"""
import base64, datetime, hashlib, http.server, json, os, ssl, sys
import xml.etree.ElementTree as ElementTree

out, version = sys.argv[1], sys.argv[2]
downloads = os.path.join(out, 'downloads')


def number(key, name):
    return int.from_bytes(base64.b64decode(key.find(name).text), 'big')


def sign(payload):
    """RSA with PKCS#1 v1.5 padding over the payload's SHA-256, as ReleaseSignature checks."""
    key = ElementTree.parse(os.path.join(os.path.dirname(os.path.abspath(__file__)), 'release-key.xml')).getroot()
    modulus, exponent = number(key, 'Modulus'), number(key, 'D')
    size = (modulus.bit_length() + 7) // 8
    digest = bytes.fromhex('3031300d060960864801650304020105000420') + hashlib.sha256(payload).digest()
    block = b'\x00\x01' + b'\xff' * (size - len(digest) - 3) + b'\x00' + digest
    return pow(int.from_bytes(block, 'big'), exponent, modulus).to_bytes(size, 'big')


def publish():
    setup = open(os.path.join(downloads, 'DraviRa-Setup.exe'), 'rb').read()
    certificate = ssl.PEM_cert_to_DER_cert(open(os.path.join(out, 'publisher.crt')).read())
    now = datetime.datetime.now(datetime.timezone.utc).replace(microsecond=0)
    stamp = lambda moment: moment.strftime('%Y-%m-%dT%H:%M:%SZ')
    payload = json.dumps({
        'schema': 1, 'product': 'DraviRa', 'version': version,
        'url': 'https://app.installer.example/downloads/DraviRa-Setup.exe?v=' + version,
        'bytes': len(setup), 'sha256': hashlib.sha256(setup).hexdigest(),
        'publishedAt': stamp(now), 'expiresAt': stamp(now + datetime.timedelta(days=30)),
        'authenticode': {'required': True, 'certificateSha256': hashlib.sha256(certificate).hexdigest()},
    }).encode()
    envelope = {'payload': base64.b64encode(payload).decode(), 'signature': base64.b64encode(sign(payload)).decode()}
    with open(os.path.join(downloads, 'dravira-release.json'), 'w') as file:
        json.dump(envelope, file)


class Downloads(http.server.SimpleHTTPRequestHandler):
    def __init__(self, *args, **kwargs):
        super().__init__(*args, directory=out, **kwargs)

    def do_GET(self):
        if self.path.startswith('/downloads/'):
            super().do_GET()
        else:
            self.send_error(404)


publish()
server = http.server.ThreadingHTTPServer(('', 443), Downloads)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(os.path.join(out, 'tls.crt'), os.path.join(out, 'tls.key'))
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
