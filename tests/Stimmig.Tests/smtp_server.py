#!/usr/bin/python3
# The mail test's SMTP server (Debian's python3-aiosmtpd): usage `smtp_server.py FOLDER USER PASSWORD`;
# without arguments it only makes and trusts the certificate (as .ci/run does before the tests).
# Listens on a free port of 127.0.0.1 and prints it; offers STARTTLS with a certificate made once for
# localhost and 127.0.0.1 and trusted through update-ca-certificates (needs root the first time); takes
# mail only after STARTTLS and AUTH with USER and PASSWORD; writes each mail to FOLDER/N.txt as its
# recipients, subject and text body.
import asyncio, email, email.policy, itertools, os, ssl, subprocess, sys
from aiosmtpd.smtp import SMTP, AuthResult, LoginPassword

certificate = '/usr/local/share/ca-certificates/stimmig-test-smtp.crt'
key = '/etc/ssl/private/stimmig-test-smtp.key'
if not os.path.exists(certificate):
    subprocess.run(['openssl', 'req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-days', '3650', '-subj', '/CN=localhost',
                    '-addext', 'subjectAltName=DNS:localhost,IP:127.0.0.1', '-keyout', key, '-out', certificate + '.new'],
                   check=True, capture_output=True)
    os.rename(certificate + '.new', certificate)
    subprocess.run(['update-ca-certificates'], check=True, capture_output=True)
if len(sys.argv) < 4:
    sys.exit(0)

folder, user, password = sys.argv[1:4]
numbers = itertools.count(1)

class kept:
    async def handle_DATA(self, server, session, envelope):
        message = email.message_from_bytes(envelope.content, policy=email.policy.default)
        path = os.path.join(folder, f'{next(numbers)}.txt')
        with open(path + '.new', 'w', encoding='utf-8') as file:
            file.write(f"To: {', '.join(envelope.rcpt_tos)}\nSubject: {message['subject']}\n\n{message.get_body().get_content()}")
        os.rename(path + '.new', path)
        return '250 OK'

    # .NET's SmtpClient asks for "AUTH login", which this aiosmtpd takes only in capitals.
    async def auth_login(self, server, args):
        return await server.auth_LOGIN(server, args)

def known(server, session, envelope, mechanism, data):
    return AuthResult(success=isinstance(data, LoginPassword) and data.login.decode() == user and data.password.decode() == password,
                      handled=False)

async def main():
    tls = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
    tls.load_cert_chain(certificate, key)
    served = await asyncio.get_running_loop().create_server(
        lambda: SMTP(kept(), hostname='localhost', tls_context=tls, require_starttls=True, auth_required=True, authenticator=known),
        '127.0.0.1', 0)
    print(served.sockets[0].getsockname()[1], flush=True)
    await served.serve_forever()

asyncio.run(main())
