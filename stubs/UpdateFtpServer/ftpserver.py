# Stand-in for the update FTP server (where the cloud's update check points CalleVia and EltaTia): Debian's
# python3-pyftpdlib, answering SIZE before a TYPE I too, because FtpWebRequest (Mono's, and .NET's) sends SIZE without
# switching to binary first (pyftpdlib refuses SIZE in ASCII).
# Args: host port root user password
import sys
from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler
from pyftpdlib.servers import FTPServer


class Handler(FTPHandler):
    def ftp_SIZE(self, path):
        self._current_type = 'i'
        return FTPHandler.ftp_SIZE(self, path)


host, port, root, user, pwd = sys.argv[1], int(sys.argv[2]), sys.argv[3], sys.argv[4], sys.argv[5]
Handler.authorizer = DummyAuthorizer()
Handler.authorizer.add_user(user, pwd, root, perm="elr")
FTPServer((host, port), Handler).serve_forever()
