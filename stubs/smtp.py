# Заглушка: заменяет почтовый сервер (smtp.yandex.ru), которому MailQueue отдает ответы УТМ.
# На python3-aiosmtpd: STARTTLS (от TLS 1.0, единственной версии Mono здесь), AUTH только учетной записи
# MailQueue, каждое принятое письмо - в Maildir.  Запуск: /usr/bin/python3 smtp.py <порт> <maildir>
import os, ssl, subprocess, sys, time
from aiosmtpd.controller import Controller
from aiosmtpd.handlers import Mailbox
from aiosmtpd.smtp import AuthResult

ACCOUNT = (b"robot@mailrobot.example", b"<SMTP_PASSWORD_PART1><SMTP_PASSWORD_PART2>")  # как в MailQueue.cs

here = os.path.dirname(os.path.abspath(__file__))
cert, key = os.path.join(here, "localhost.crt"), os.path.join(here, "localhost.key")
if not os.path.exists(cert):
    # свое O в имени: у Mono (BTLS) доверенные с одинаковым именем вытесняют друг друга
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650", "-subj",
                    "/CN=localhost/O=egais-stub-" + os.urandom(4).hex(), "-addext", "subjectAltName=DNS:localhost",
                    "-keyout", key, "-out", cert], check=True, capture_output=True)
subprocess.run(["cert-sync", "--user", cert], check=True, capture_output=True)
tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
tls.minimum_version = ssl.TLSVersion.TLSv1
tls.set_ciphers("DEFAULT:@SECLEVEL=0")
tls.load_cert_chain(cert, key)


def authenticator(server, session, envelope, mechanism, auth_data):
    ok = (auth_data.login, auth_data.password) == ACCOUNT
    print("AUTH %s %s" % (auth_data.login.decode(), "ok" if ok else "refused"), flush=True)
    return AuthResult(success=ok, handled=False)


for sub in ("tmp", "new", "cur"):
    os.makedirs(os.path.join(sys.argv[2], sub), exist_ok=True)
Controller(Mailbox(sys.argv[2]), hostname="127.0.0.1", port=int(sys.argv[1]), tls_context=tls,
           require_starttls=True, authenticator=authenticator, auth_required=True).start()
print("smtp: 127.0.0.1:%s -> %s" % (sys.argv[1], sys.argv[2]), flush=True)
while True:
    time.sleep(3600)
