#!/usr/bin/env bash
# tests/servers/start.sh - start the loopback servers the tests use (from the recipe in ../shared/ftp-env).
#
# Debian bookworm, run as root (no systemd needed). Everything binds to 127.0.0.1. Installs missing
# packages with apt-get. Every daemon runs in its own session; its pid goes to $FTP_ENV_DIR/run/pids
# and stop.sh ends them by pid. Running this again first stops what a previous run started.
#
# Services (default ports; each can be overridden by the variable named here):
#   proftpd   FTP_PORT=2121               plain FTP + explicit FTPS (AUTH TLS optional), MODE Z
#             FTP_TLS_REQUIRED_PORT=2122  explicit FTPS, TLS required on control+data
#             FTPS_IMPLICIT_PORT=9990     implicit FTPS
#             passive ports FTP_PASV_MIN..FTP_PASV_MAX = 30000..30049
#   dante     SOCKS_PORT=1080             SOCKS4 + SOCKS5, no auth (NOT SOCKS4a)
#   ssh -D    SOCKS4A_PORT=1081           SOCKS4 + SOCKS4a + SOCKS5, no auth (sshd on SSHD_PORT=2222)
#   microsocks SOCKS5_AUTH_PORT=1082      SOCKS5 with username/password (PROXY_USER/PROXY_PASS)
#   tinyproxy HTTP_PROXY_PORT=8888        HTTP CONNECT, no auth
#             HTTP_PROXY_AUTH_PORT=8889   HTTP CONNECT, Basic auth (PROXY_USER/PROXY_PASS)
#   proftpd mod_proxy (FTP-level forward proxy, passive ports 30050..30099)
#             FTPPROXY_USERHOST_PORT=2131         USER user@host[:port] / PASS pass
#             FTPPROXY_PROXYUSER_FIRST_PORT=2132  USER proxyuser / PASS proxypass, then USER user@host[:port] / PASS pass
#             FTPPROXY_PROXYUSERHOST_PORT=2133    USER proxyuser@host[:port] / PASS proxypass, then USER user / PASS pass
#   relay     FTP_SITE_PROXY_PORT=2151    SITE host[:port] FTP proxy (stand-in in stubs/)
#             FTP_OPEN_PROXY_PORT=2152    OPEN host[:port] FTP proxy (stand-in in stubs/)
#
# Other knobs: FTP_ENV_DIR (/tmp/quatezo-ftp-env), FTP_ROOT ($FTP_ENV_DIR/home), FTP_USER/FTP_PASS
# (ftpuser/ftppass), FTP_UID/FTP_GID (0/0: the FTP user acts as root on disk, so files the
# tests write into FTP_ROOT as root are fully usable over FTP), FTP_ENV_SERVICES
# ("ftp socks http ftpproxy relay", any subset), FTP_ENV_NO_INSTALL=1 (skip apt-get).
# After start, $FTP_ENV_DIR/env.sh holds all of these as exports.
set -euo pipefail
set +m

HERE="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"

REPO="$(cd "$HERE/../.." && pwd)"
D="${FTP_ENV_DIR:-/tmp/quatezo-ftp-env}"
FTP_ROOT="${FTP_ROOT:-$D/home}"
FTP_USER="${FTP_USER:-ftpuser}"
FTP_PASS="${FTP_PASS:-ftppass}"
FTP_UID="${FTP_UID:-0}"
FTP_GID="${FTP_GID:-0}"
FTP_PORT="${FTP_PORT:-2121}"
FTP_TLS_REQUIRED_PORT="${FTP_TLS_REQUIRED_PORT:-2122}"
FTPS_IMPLICIT_PORT="${FTPS_IMPLICIT_PORT:-9990}"
FTP_PASV_MIN="${FTP_PASV_MIN:-30000}"
FTP_PASV_MAX="${FTP_PASV_MAX:-30049}"
PROXY_USER="${PROXY_USER:-proxyuser}"
PROXY_PASS="${PROXY_PASS:-proxypass}"
SOCKS_PORT="${SOCKS_PORT:-1080}"
SOCKS4A_PORT="${SOCKS4A_PORT:-1081}"
SOCKS5_AUTH_PORT="${SOCKS5_AUTH_PORT:-1082}"
SSHD_PORT="${SSHD_PORT:-2222}"
HTTP_PROXY_PORT="${HTTP_PROXY_PORT:-8888}"
HTTP_PROXY_AUTH_PORT="${HTTP_PROXY_AUTH_PORT:-8889}"
FTPPROXY_USERHOST_PORT="${FTPPROXY_USERHOST_PORT:-2131}"
FTPPROXY_PROXYUSER_FIRST_PORT="${FTPPROXY_PROXYUSER_FIRST_PORT:-2132}"
FTPPROXY_PROXYUSERHOST_PORT="${FTPPROXY_PROXYUSERHOST_PORT:-2133}"
FTPPROXY_PASV_MIN="${FTPPROXY_PASV_MIN:-30050}"
FTPPROXY_PASV_MAX="${FTPPROXY_PASV_MAX:-30099}"
FTP_SITE_PROXY_PORT="${FTP_SITE_PROXY_PORT:-2151}"
FTP_OPEN_PROXY_PORT="${FTP_OPEN_PROXY_PORT:-2152}"
SERVICES=" ${FTP_ENV_SERVICES:-ftp socks http ftpproxy relay} "

want() { [[ "$SERVICES" == *" $1 "* ]]; }
log() { echo "ftp-env: $*"; }
die() { echo "ftp-env: ERROR: $*" >&2; exit 1; }

[ "$(id -u)" = 0 ] || die "must run as root"

# ---------------------------------------------------------------- packages
PKGS=(openssl)
want ftp && PKGS+=(proftpd-core proftpd-mod-crypto)
want socks && PKGS+=(dante-server microsocks openssh-server openssh-client)
want http && PKGS+=(tinyproxy)
want ftpproxy && PKGS+=(proftpd-core proftpd-mod-crypto proftpd-mod-proxy)

if [ "${FTP_ENV_NO_INSTALL:-0}" != 1 ]; then
  missing=()
  for p in $(printf '%s\n' "${PKGS[@]}" | sort -u); do
    dpkg-query -W -f='${Status}' "$p" 2>/dev/null | grep -q '^install ok installed$' || missing+=("$p")
  done
  if [ ${#missing[@]} -gt 0 ]; then
    log "installing: ${missing[*]}"
    # Keep the packages' own init scripts from starting system-wide daemons
    # (proftpd on :21, danted, tinyproxy on :8888, sshd on :22) during install.
    made_policy=0
    if [ ! -e /usr/sbin/policy-rc.d ]; then
      printf '#!/bin/sh\nexit 101\n' > /usr/sbin/policy-rc.d; chmod 755 /usr/sbin/policy-rc.d; made_policy=1
    fi
    export DEBIAN_FRONTEND=noninteractive
    apt-get update -qq >/dev/null
    apt-get install -y -qq --no-install-recommends "${missing[@]}" >/dev/null
    if [ "$made_policy" = 1 ]; then rm -f /usr/sbin/policy-rc.d; fi
  fi
fi

# ---------------------------------------------------------------- restart semantics
if [ -s "$D/run/pids" ]; then
  log "stopping a previous run first"
  FTP_ENV_DIR="$D" bash "$HERE/stop.sh" || true
fi

# ---------------------------------------------------------------- port check
ports=()
want ftp && ports+=("$FTP_PORT" "$FTP_TLS_REQUIRED_PORT" "$FTPS_IMPLICIT_PORT")
want socks && ports+=("$SOCKS_PORT" "$SOCKS4A_PORT" "$SOCKS5_AUTH_PORT" "$SSHD_PORT")
want http && ports+=("$HTTP_PROXY_PORT" "$HTTP_PROXY_AUTH_PORT")
want ftpproxy && ports+=("$FTPPROXY_USERHOST_PORT" "$FTPPROXY_PROXYUSER_FIRST_PORT" "$FTPPROXY_PROXYUSERHOST_PORT")
want relay && ports+=("$FTP_SITE_PROXY_PORT" "$FTP_OPEN_PROXY_PORT")
for p in "${ports[@]}"; do
  if [ -n "$(ss -Hltn "sport = :$p")" ]; then die "port $p is already in use: $(ss -Hltnp "sport = :$p")"; fi
done

# ---------------------------------------------------------------- folders and files
mkdir -p "$D"/{etc,run,log,log/nobody,tls,ssh,proxy-tables} "$FTP_ROOT"
chmod 755 "$D" "$D/log"
chown nobody:nogroup "$D/log/nobody"   # tinyproxy writes its logs after dropping to nobody
chmod 700 "$D/ssh"
rm -f "$D/run/pids"
if [ "$FTP_UID" != 0 ]; then chown "$FTP_UID:$FTP_GID" "$FTP_ROOT"; fi

# Self-signed certificate (kept across restarts; delete $D/tls to get a new one).
if [ ! -s "$D/tls/server.crt" ] || [ ! -s "$D/tls/server.key" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 \
    -keyout "$D/tls/server.key" -out "$D/tls/server.crt" \
    -subj "/CN=127.0.0.1" -addext "subjectAltName=IP:127.0.0.1,DNS:localhost" >/dev/null 2>&1
  chmod 600 "$D/tls/server.key"
fi

# Virtual users for mod_auth_file (passwd format; files must not be world-readable).
umask 077
echo "$FTP_USER:$(openssl passwd -6 "$FTP_PASS"):$FTP_UID:$FTP_GID::$FTP_ROOT:/bin/sh" > "$D/etc/ftpd.passwd"
echo "ftpgroup:x:$FTP_GID:" > "$D/etc/ftpd.group"
echo "$PROXY_USER:$(openssl passwd -6 "$PROXY_PASS"):65534:65534::$D/proxy-tables:/bin/sh" > "$D/etc/proxy.passwd"
echo "proxygroup:x:65534:" > "$D/etc/proxy.group"
umask 022

ROOTLOGIN=off; [ "$FTP_UID" = 0 ] && ROOTLOGIN=on

# ---------------------------------------------------------------- launcher
launch() { # name logfile command...
  local name=$1 logf=$2; shift 2
  setsid "$@" </dev/null >>"$logf" 2>&1 &
  local pid=$!
  echo "$name $pid $(basename "$1")" >> "$D/run/pids"
  LAST_PID=$pid
}
wait_listen() { # name pid port...
  local name=$1 pid=$2; shift 2
  local port i
  for port in "$@"; do
    for i in $(seq 1 100); do
      [ -n "$(ss -Hltn "sport = :$port")" ] && break
      if ! kill -0 "$pid" 2>/dev/null; then die "$name (pid $pid) exited; see $D/log/"; fi
      sleep 0.1
    done
    [ -n "$(ss -Hltn "sport = :$port")" ] || die "$name did not listen on $port; see $D/log/"
  done
  log "$name pid $pid listening on $*"
}

# ---------------------------------------------------------------- proftpd (FTP/FTPS)
if want ftp; then
cat > "$D/etc/proftpd.conf" <<EOF
# proftpd 1.3.8 (Debian proftpd-core + proftpd-mod-crypto), loopback test server
LoadModule mod_tls.c
LoadModule mod_deflate.c
LoadModule mod_digest.c
LoadModule mod_site_misc.c
LoadModule mod_copy.c

ServerName            "ftptest"
ServerType            standalone
DefaultAddress        127.0.0.1
SocketBindTight       on
UseIPv6               off
Port                  $FTP_PORT
User                  nobody
Group                 nogroup
PidFile               $D/run/proftpd.pid
ScoreboardFile        $D/run/proftpd.scoreboard
SystemLog             $D/log/proftpd.log
WtmpLog               off
UseLastlog            off
ControlsEngine        off
DelayEngine           off
UseReverseDNS         off
MaxInstances          100

<Global>
  AuthOrder           mod_auth_file.c
  AuthUserFile        $D/etc/ftpd.passwd
  AuthGroupFile       $D/etc/ftpd.group
  RequireValidShell   off
  UseFtpUsers         off
  RootLogin           $ROOTLOGIN
  DefaultRoot         ~
  AllowOverwrite      on
  AllowRetrieveRestart on
  AllowStoreRestart   on
  PassivePorts        $FTP_PASV_MIN $FTP_PASV_MAX
  Umask               022
  TimeoutIdle         600
  MaxLoginAttempts    10
  TransferLog         $D/log/xferlog
  # MODE Z (mod_deflate), HASH/XCRC/XMD5/XSHA* (mod_digest), SITE UTIME/MKDIR/RMDIR/SYMLINK (mod_site_misc), SITE CPFR/CPTO (mod_copy)
  DeflateEngine       on
  DeflateLog          $D/log/deflate.log
  DigestEngine        on
  TLSEngine           on
  TLSLog              $D/log/tls.log
  TLSProtocol         TLSv1.2 TLSv1.3
  TLSRSACertificateFile    $D/tls/server.crt
  TLSRSACertificateKeyFile $D/tls/server.key
  TLSVerifyClient     off
  TLSRenegotiate      none
</Global>

# main server: plain FTP, AUTH TLS optional.
# NoSessionReuseRequired: Mono's SslStream (btls) does not resume the control
# channel's TLS session on data connections; without it every PROT P transfer gets 425.
TLSRequired           off
TLSOptions            NoSessionReuseRequired

<VirtualHost 127.0.0.1>
  Port                $FTP_TLS_REQUIRED_PORT
  ServerName          "ftptest tls-required"
  TLSRequired         on
  TLSOptions          NoSessionReuseRequired
</VirtualHost>

<VirtualHost 127.0.0.1>
  Port                $FTPS_IMPLICIT_PORT
  ServerName          "ftptest implicit"
  TLSRequired         off
  TLSOptions          UseImplicitSSL NoSessionReuseRequired
</VirtualHost>
EOF
  proftpd -t -c "$D/etc/proftpd.conf" >"$D/log/proftpd-configtest.log" 2>&1 || die "proftpd config test failed: $(cat "$D/log/proftpd-configtest.log")"
  launch proftpd "$D/log/proftpd.stdout" proftpd -n -c "$D/etc/proftpd.conf"
  wait_listen proftpd "$LAST_PID" "$FTP_PORT" "$FTP_TLS_REQUIRED_PORT" "$FTPS_IMPLICIT_PORT"
fi

# ---------------------------------------------------------------- SOCKS
if want socks; then
cat > "$D/etc/danted.conf" <<EOF
logoutput: $D/log/danted.log
internal: 127.0.0.1 port = $SOCKS_PORT
external: 127.0.0.1
clientmethod: none
socksmethod: none
user.privileged: root
user.unprivileged: nobody
client pass {
  from: 127.0.0.0/8 to: 0.0.0.0/0
  log: error
}
socks pass {
  from: 127.0.0.0/8 to: 127.0.0.0/8
  command: bind connect bindreply
  log: error connect
}
EOF
  launch danted "$D/log/danted.stdout" danted -f "$D/etc/danted.conf" -p "$D/run/danted.pid"
  wait_listen danted "$LAST_PID" "$SOCKS_PORT"

  launch microsocks "$D/log/microsocks.log" microsocks -i 127.0.0.1 -p "$SOCKS5_AUTH_PORT" -u "$PROXY_USER" -P "$PROXY_PASS"
  wait_listen microsocks "$LAST_PID" "$SOCKS5_AUTH_PORT"

  # OpenSSH dynamic forwarding is the only Debian SOCKS server found that speaks SOCKS4a.
  [ -s "$D/ssh/host_key" ] || ssh-keygen -q -t ed25519 -N '' -f "$D/ssh/host_key"
  [ -s "$D/ssh/client_key" ] || ssh-keygen -q -t ed25519 -N '' -f "$D/ssh/client_key"
  cp "$D/ssh/client_key.pub" "$D/ssh/authorized_keys"
  cat > "$D/ssh/sshd_config" <<EOF
ListenAddress 127.0.0.1
Port $SSHD_PORT
HostKey $D/ssh/host_key
PidFile $D/run/sshd.pid
AuthorizedKeysFile $D/ssh/authorized_keys
PermitRootLogin prohibit-password
PasswordAuthentication no
KbdInteractiveAuthentication no
UsePAM no
StrictModes no
PrintMotd no
AllowTcpForwarding local
PermitOpen 127.0.0.1:* localhost:*
EOF
  mkdir -p /run/sshd   # sshd's privilege-separation directory
  launch sshd "$D/log/sshd.log" /usr/sbin/sshd -D -e -f "$D/ssh/sshd_config"
  wait_listen sshd "$LAST_PID" "$SSHD_PORT"
  launch ssh-socks "$D/log/ssh-socks.log" ssh -N -D "127.0.0.1:$SOCKS4A_PORT" -p "$SSHD_PORT" \
    -i "$D/ssh/client_key" -o IdentitiesOnly=yes -o BatchMode=yes -o ExitOnForwardFailure=yes \
    -o StrictHostKeyChecking=no -o UserKnownHostsFile="$D/ssh/known_hosts" -o LogLevel=ERROR \
    -o ServerAliveInterval=30 root@127.0.0.1
  wait_listen ssh-socks "$LAST_PID" "$SOCKS4A_PORT"
fi

# ---------------------------------------------------------------- HTTP CONNECT
if want http; then
  printf '%s\n' '^127\.0\.0\.1$' '^localhost$' > "$D/etc/tinyproxy-filter"
  for v in plain auth; do
    if [ $v = plain ]; then port=$HTTP_PROXY_PORT; else port=$HTTP_PROXY_AUTH_PORT; fi
    : > "$D/log/nobody/tinyproxy-$v.log"; chown nobody:nogroup "$D/log/nobody/tinyproxy-$v.log"
    cat > "$D/etc/tinyproxy-$v.conf" <<EOF
User nobody
Group nogroup
Port $port
Listen 127.0.0.1
Timeout 600
LogFile "$D/log/nobody/tinyproxy-$v.log"
LogLevel Info
MaxClients 100
Allow 127.0.0.1
DisableViaHeader Yes
# only loopback destinations may be CONNECTed to
Filter "$D/etc/tinyproxy-filter"
FilterType ere
FilterDefaultDeny Yes
EOF
    [ $v = auth ] && echo "BasicAuth $PROXY_USER $PROXY_PASS" >> "$D/etc/tinyproxy-$v.conf"
    launch "tinyproxy-$v" "$D/log/tinyproxy-$v.stdout" tinyproxy -d -c "$D/etc/tinyproxy-$v.conf"
    wait_listen "tinyproxy-$v" "$LAST_PID" "$port"
  done
fi

# ---------------------------------------------------------------- FTP-level proxies
if want ftpproxy; then
cat > "$D/etc/proftpd-proxy.conf" <<EOF
# proftpd + mod_proxy 0.9 (Debian proftpd-mod-proxy) as FTP forward proxy
LoadModule mod_tls.c
LoadModule mod_proxy.c
ServerName            "ftpproxy user@host"
ServerType            standalone
DefaultAddress        127.0.0.1
SocketBindTight       on
UseIPv6               off
Port                  $FTPPROXY_USERHOST_PORT
# User root: with nobody, the proxy-auth methods fail after the backend login
# ("unable to chroot to ProxyTables/empty/ directory: Operation not permitted").
User                  root
Group                 root
PidFile               $D/run/proftpd-proxy.pid
ScoreboardFile        $D/run/proftpd-proxy.scoreboard
SystemLog             $D/log/proftpd-proxy.log
WtmpLog               off
UseLastlog            off
ControlsEngine        off
DelayEngine           off
UseReverseDNS         off
MaxInstances          100
# mod_proxy allows forward proxying only for RFC 1918 clients unless a Class enables it.
<Class loopback>
  From 127.0.0.0/8
  ProxyForwardEnabled on
</Class>
ProxyTables           $D/proxy-tables
<Global>
  AuthOrder           mod_auth_file.c
  AuthUserFile        $D/etc/proxy.passwd
  AuthGroupFile       $D/etc/proxy.group
  RequireValidShell   off
  UseFtpUsers         off
  PassivePorts        $FTPPROXY_PASV_MIN $FTPPROXY_PASV_MAX
  TLSEngine           off
  ProxyEngine         on
  ProxyLog            $D/log/proxy.log
  ProxyRole           forward
  ProxyForwardTo      ^(127\.0\.0\.1|localhost):[0-9]+\$ [NC]
  ProxyTLSEngine      off
</Global>
ProxyForwardMethod    user@host
<VirtualHost 127.0.0.1>
  Port                $FTPPROXY_PROXYUSER_FIRST_PORT
  ServerName          "ftpproxy proxyuser,user@host"
  ProxyForwardMethod  proxyuser,user@host
</VirtualHost>
<VirtualHost 127.0.0.1>
  Port                $FTPPROXY_PROXYUSERHOST_PORT
  ServerName          "ftpproxy proxyuser@host,user"
  ProxyForwardMethod  proxyuser@host,user
</VirtualHost>
EOF
  proftpd -t -c "$D/etc/proftpd-proxy.conf" >"$D/log/proftpd-proxy-configtest.log" 2>&1 || die "proftpd proxy config test failed: $(cat "$D/log/proftpd-proxy-configtest.log")"
  launch proftpd-proxy "$D/log/proftpd-proxy.stdout" proftpd -n -c "$D/etc/proftpd-proxy.conf"
  wait_listen proftpd-proxy "$LAST_PID" "$FTPPROXY_USERHOST_PORT" "$FTPPROXY_PROXYUSER_FIRST_PORT" "$FTPPROXY_PROXYUSERHOST_PORT"

fi

# ---------------------------------------------------------------- SITE / OPEN FTP proxies (stand-in relay)
# No Debian package has a SITE- or OPEN-style FTP proxy; the PROXY area's relay in stubs/ stands in:
# it reads "SITE host[:port]" or "OPEN host[:port]", connects there and copies bytes both ways.
RELAY="$REPO/stubs/relay/ftp-relay.py"
if want relay; then
  if [ -f "$RELAY" ]; then
    launch relay "$D/log/relay.log" python3 "$RELAY" --bind 127.0.0.1 --site "$FTP_SITE_PROXY_PORT" --open "$FTP_OPEN_PROXY_PORT"
    wait_listen relay "$LAST_PID" "$FTP_SITE_PROXY_PORT" "$FTP_OPEN_PROXY_PORT"
  else
    log "relay: $RELAY not found; SITE/OPEN proxy ports not started"
  fi
fi

# ---------------------------------------------------------------- env file for the tests
cat > "$D/env.sh" <<EOF
# written by start.sh; source it
export FTP_ENV_DIR=$D
export FTP_HOST=127.0.0.1
export FTP_ROOT=$FTP_ROOT
export FTP_USER=$FTP_USER
export FTP_PASS=$FTP_PASS
export FTP_PORT=$FTP_PORT
export FTP_TLS_REQUIRED_PORT=$FTP_TLS_REQUIRED_PORT
export FTPS_IMPLICIT_PORT=$FTPS_IMPLICIT_PORT
export FTP_PASV_MIN=$FTP_PASV_MIN
export FTP_PASV_MAX=$FTP_PASV_MAX
export FTP_TLS_CERT=$D/tls/server.crt
export PROXY_USER=$PROXY_USER
export PROXY_PASS=$PROXY_PASS
export SOCKS_PORT=$SOCKS_PORT
export SOCKS4A_PORT=$SOCKS4A_PORT
export SOCKS5_AUTH_PORT=$SOCKS5_AUTH_PORT
export HTTP_PROXY_PORT=$HTTP_PROXY_PORT
export HTTP_PROXY_AUTH_PORT=$HTTP_PROXY_AUTH_PORT
export FTPPROXY_USERHOST_PORT=$FTPPROXY_USERHOST_PORT
export FTPPROXY_PROXYUSER_FIRST_PORT=$FTPPROXY_PROXYUSER_FIRST_PORT
export FTPPROXY_PROXYUSERHOST_PORT=$FTPPROXY_PROXYUSERHOST_PORT
export FTP_SITE_PROXY_PORT=$FTP_SITE_PROXY_PORT
export FTP_OPEN_PROXY_PORT=$FTP_OPEN_PROXY_PORT
export FTP_ENV_SERVICES="$(echo $SERVICES)"
EOF
log "started; pids in $D/run/pids, settings in $D/env.sh, logs in $D/log/"
