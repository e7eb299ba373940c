#!/usr/bin/env bash
# Starts the local servers the tests and the example use, all on 127.0.0.1, in the background:
# FTP/FTPS (pyftpdlib), SFTP (OpenSSH's sshd), SOCKS4 (ssh -D), SOCKS5 (microsocks), HTTP CONNECT
# (tinyproxy) and plain HTTP (python3's http.server). Their files go to $RFC_STATE (default
# /tmp/rebexftp-servers). Run as root: it makes the SFTP test users. Ports are the tests' defaults;
# each can be set through the variable the tests read.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
state="${RFC_STATE:-/tmp/rebexftp-servers}"
mkdir -p "$state/ftp" "$state/keys" /run/sshd
cd "$state"
# Stop what an earlier run started.
for pidfile in "$state"/*.pid; do
    [ -f "$pidfile" ] && kill "$(cat "$pidfile")" 2>/dev/null || true
done
sleep 0.5

if [ ! -f cert.pem ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 30 -keyout cert.key -out cert.pem \
        -subj "/C=CZ/ST=Morava/L=Brno/O=RebexFtpComponent Tests/OU=QA/CN=localhost" \
        -addext "subjectAltName=DNS:localhost" 2>/dev/null
fi
/usr/bin/python3 "$here/ftp_servers.py" --root "$state/ftp" --cert cert.pem --key cert.key \
    --plain "${RFC_FTP_PORT:-2121}" --phone "${RFC_PHONE_PORT:-2122}" \
    --ftps "${RFC_FTPS_PORT:-2123}" --ftpsi "${RFC_FTPSI_PORT:-2124}" \
    --busy "${RFC_BUSY_PORT:-2125}" > ftp.log 2>&1 &
echo $! > ftp.pid

# SFTP: a password user, a user who needs a key and a password, and the anonymous login.
for user in rfctest rfcboth anonymous; do
    id "$user" >/dev/null 2>&1 || useradd -m "$user"
done
echo "rfctest:secret" | chpasswd
echo "rfcboth:secret" | chpasswd
echo "anonymous:anonymous" | chpasswd
[ -f host_key ] || ssh-keygen -q -t ed25519 -N "" -f host_key
[ -f keys/id_plain ] || ssh-keygen -q -t rsa -b 2048 -N "" -f keys/id_plain
[ -f keys/id_locked ] || ssh-keygen -q -t rsa -b 2048 -N "keypass" -f keys/id_locked
mkdir -p authorized
cat keys/id_plain.pub keys/id_locked.pub > authorized/rfctest
cp keys/id_plain.pub authorized/rfcboth
cat > sshd_config <<CONF
Port ${RFC_SFTP_PORT:-2222}
# The last of the remote-PC server's ports, where SftpComponent's port scan ends.
Port 30026
ListenAddress 127.0.0.1
HostKey $state/host_key
PidFile $state/sshd.pid
AuthorizedKeysFile $state/authorized/%u
StrictModes no
UsePAM no
PasswordAuthentication yes
KbdInteractiveAuthentication no
Subsystem sftp internal-sftp
Match User rfcboth
    AuthenticationMethods publickey,password
CONF
/usr/sbin/sshd -f "$state/sshd_config" -E sshd.log

# Proxies.
# SOCKS4 (and 5) from OpenSSH's dynamic forwarding, logged in with the test key.
for _ in $(seq 50); do (exec 3<>"/dev/tcp/127.0.0.1/${RFC_SFTP_PORT:-2222}") 2>/dev/null && break; sleep 0.2; done
ssh -N -D "127.0.0.1:${RFC_SOCKS4_PORT:-1084}" -i keys/id_plain -p "${RFC_SFTP_PORT:-2222}" -o StrictHostKeyChecking=no \
    -o UserKnownHostsFile=/dev/null -o BatchMode=yes rfctest@127.0.0.1 > socks4.log 2>&1 &
echo $! > socks4.pid
microsocks -i 127.0.0.1 -p "${RFC_SOCKS5_PORT:-1085}" > socks5.log 2>&1 &
echo $! > socks5.pid
microsocks -i 127.0.0.1 -p "${RFC_SOCKS5_AUTH_PORT:-1086}" -u proxyuser -P proxypass > socks5auth.log 2>&1 &
echo $! > socks5auth.pid
cat > tinyproxy.conf <<CONF
Port ${RFC_HTTP_PROXY_PORT:-8888}
Listen 127.0.0.1
Timeout 60
Allow 127.0.0.1
BasicAuth proxyuser proxypass
CONF
tinyproxy -d -c "$state/tinyproxy.conf" > tinyproxy.log 2>&1 &
echo $! > tinyproxy.pid

# A plain HTTP server on this machine, which the tests point ExceptionConverter's internet check at.
mkdir -p www
/usr/bin/python3 -m http.server --bind 127.0.0.1 --directory "$state/www" "${RFC_HTTP_PORT:-8080}" > http.log 2>&1 &
echo $! > http.pid

# Wait until every port answers.
for port in "${RFC_FTP_PORT:-2121}" "${RFC_FTPSI_PORT:-2124}" "${RFC_SFTP_PORT:-2222}" "${RFC_SOCKS4_PORT:-1084}" \
            "${RFC_SOCKS5_PORT:-1085}" "${RFC_SOCKS5_AUTH_PORT:-1086}" "${RFC_HTTP_PROXY_PORT:-8888}" "${RFC_HTTP_PORT:-8080}"; do
    for _ in $(seq 50); do
        (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break
        sleep 0.2
    done
done
echo "servers started; files in $state"
