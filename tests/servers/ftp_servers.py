"""Local FTP and FTPS servers for the tests and the example (pyftpdlib, run with /usr/bin/python3).

One process serves, all on 127.0.0.1:
  plain   FTP whose phone-server commands answer 502 "Command not implemented."
  phone   FTP that answers the phone-server commands as a phone's server does
  ftps    FTP with explicit TLS (AUTH TLS)
  ftpsi   FTP with implicit TLS
  busy    plain FTP that takes one connection at a time and turns the next away with 421
Each of them answers XCRC with the CRC-32 of a file.
"""
import argparse
import zlib

from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler, TLS_FTPHandler
from pyftpdlib.servers import FTPServer
from pyftpdlib.ioloop import IOLoop

PHONE_REPLIES = {
    'CHECKSD': '200 SD card supported.',
    'TESTSD': '200 SD card readable.',
    'REQSD': '360 SD card permission requested.',
    'CHECKSDMOUNTED': '200 SD card mounted.',
    'SETOPTSD': '200 Information noted.',
    'EMT': '200 Transfer state noted.',
}
# What the phone answers the anonymous user, who has not been given the SD card permission.
ANONYMOUS_REPLIES = {'REQSD': '550 SD card permission denied.'}

COMMANDS = {}
COMMANDS['XCRC'] = dict(perm='r', auth=True, arg=True, help='Syntax: XCRC <SP> file-name (CRC-32 of a file).')
for name in PHONE_REPLIES:
    COMMANDS[name] = dict(perm=None, auth=True, arg=None, help='Syntax: %s (phone-server command).' % name)


def crc(handler, path):
    try:
        with open(path, 'rb') as f:
            handler.respond('250 %08X' % (zlib.crc32(f.read()) & 0xFFFFFFFF))
    except OSError as err:
        handler.respond('550 %s.' % err.strerror)


def handler_class(base, phone):
    def phone_command(name):
        reply = PHONE_REPLIES[name] if phone else '502 Command not implemented.'
        return lambda self, line=None: self.respond(
            ANONYMOUS_REPLIES.get(name, reply) if phone and self.username == 'anonymous' else reply)

    def handle_max_cons_per_ip(self):
        self.respond_w_warning('421 Maximum connection limit reached.')
        self.close_when_done()

    def pre_process_command(self, line, cmd, arg):
        # "LIST -a PATH" lists PATH, as other servers take it; pyftpdlib takes only a bare "-a".
        if cmd == 'LIST' and arg.startswith('-') and ' ' in arg:
            arg = arg.split(' ', 1)[1]
        base.pre_process_command(self, line, cmd, arg)

    members = {'proto_cmds': dict(base.proto_cmds, **COMMANDS), 'ftp_XCRC': crc, 'pre_process_command': pre_process_command,
               'handle_max_cons_per_ip': handle_max_cons_per_ip}
    members.update({'ftp_' + name: phone_command(name) for name in PHONE_REPLIES})
    cls = type(base.__name__ + ('Phone' if phone else 'Plain'), (base,), members)
    original_init = cls.__init__

    def init(self, *args, **kwargs):
        original_init(self, *args, **kwargs)
        self._extra_feats = list(getattr(self, '_extra_feats', [])) + ['XCRC']

    cls.__init__ = init
    return cls


def implicit(cls):
    """TLS from the first byte: the banner follows the handshake."""
    def handle(self):
        self.secure_connection(self.ssl_context)

    def handle_ssl_established(self):
        cls.handle(self)

    return type(cls.__name__ + 'Implicit', (cls,), {'handle': handle, 'handle_ssl_established': handle_ssl_established})


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument('--root', required=True)
    parser.add_argument('--user', default='tester')
    parser.add_argument('--password', default='secret')
    parser.add_argument('--cert', required=True)
    parser.add_argument('--key', required=True)
    parser.add_argument('--plain', type=int, default=2121)
    parser.add_argument('--phone', type=int, default=2122)
    parser.add_argument('--ftps', type=int, default=2123)
    parser.add_argument('--ftpsi', type=int, default=2124)
    parser.add_argument('--busy', type=int, default=2125)
    args = parser.parse_args()

    authorizer = DummyAuthorizer()
    authorizer.add_user(args.user, args.password, args.root, perm='elradfmwMT')
    authorizer.add_anonymous(args.root, perm='elradfmwMT')

    tls = handler_class(TLS_FTPHandler, False)
    tls.certfile, tls.keyfile = args.cert, args.key
    for port, cls in ((args.plain, handler_class(FTPHandler, False)), (args.phone, handler_class(FTPHandler, True)),
                      (args.ftps, tls), (args.ftpsi, implicit(tls)), (args.busy, handler_class(FTPHandler, False))):
        cls.authorizer = authorizer
        cls.passive_ports = None
        FTPServer(('127.0.0.1', port), cls).max_cons_per_ip = 1 if port == args.busy else 0
    IOLoop.instance().loop()


if __name__ == '__main__':
    main()
