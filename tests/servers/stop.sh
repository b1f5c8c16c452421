#!/usr/bin/env bash
# tests/servers/stop.sh - stop what start.sh started, by the pids it recorded
# in $FTP_ENV_DIR/run/pids (newest first), plus any children of those pids
# (per-session proftpd/danted/sshd processes), also by pid.
# Never kills by process name. Leaves FTP_ROOT, the certificate and the logs in place.
set -uo pipefail

D="${FTP_ENV_DIR:-/tmp/quatezo-ftp-env}"
PIDS="$D/run/pids"
[ -s "$PIDS" ] || { echo "ftp-env: nothing to stop ($PIDS missing or empty)"; exit 0; }

descendants() { # pid -> all descendant pids
  local c
  for c in $(ps -o pid= --ppid "$1" 2>/dev/null); do
    echo "$c"; descendants "$c"
  done
}

# newest first: the ssh client must go before sshd, so its sshd session child ends too
tac "$PIDS" | while read -r name pid comm; do
  [ -n "${pid:-}" ] || continue
  if ! kill -0 "$pid" 2>/dev/null; then echo "ftp-env: $name (pid $pid) already gone"; continue; fi
  actual=$(ps -o comm= -p "$pid" 2>/dev/null)
  if [ -n "${comm:-}" ] && [ "$actual" != "$comm" ]; then
    echo "ftp-env: pid $pid is now '$actual', not $comm; leaving it alone"; continue
  fi
  kids=$(descendants "$pid")
  kill -TERM "$pid" 2>/dev/null
  for i in $(seq 1 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
  if kill -0 "$pid" 2>/dev/null; then kill -KILL "$pid" 2>/dev/null; echo "ftp-env: $name (pid $pid) needed SIGKILL"; fi
  for k in $kids; do
    if kill -0 "$k" 2>/dev/null; then kill -TERM "$k" 2>/dev/null; fi
  done
  sleep 0.2
  for k in $kids; do
    if kill -0 "$k" 2>/dev/null; then kill -KILL "$k" 2>/dev/null; fi
  done
  echo "ftp-env: stopped $name (pid $pid)"
done
rm -f "$PIDS"
exit 0
