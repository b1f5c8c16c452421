#!/usr/bin/env bash
# tests/run.sh - builds the library and runs all tests: starts the loopback servers (tests/servers),
# runs `dotnet test` with their settings from env.sh, and stops the servers by pid whatever happens.
# Exit code: dotnet test's. Extra arguments go to dotnet test (e.g. --filter FrameTests).
set -uo pipefail
HERE="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
export FTP_ENV_DIR="${FTP_ENV_DIR:-/tmp/quatezo-ftp-env}"
LOG="$(mktemp)"
trap 'bash "$HERE/servers/stop.sh"; rm -f "$LOG"' EXIT
trap 'exit 130' INT TERM

if ! command -v mono >/dev/null; then   # dotnet test runs the net48 tests under Mono
  { apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq --no-install-recommends mono-devel >/dev/null; } || exit 1
fi
bash "$HERE/servers/start.sh" || exit 1
. "$FTP_ENV_DIR/env.sh"
rm -rf "$FTP_ROOT"/t-*   # directories a previous run's tests made (TestFtp.NewRemoteDir)
dotnet test "$HERE/Quatezo.Net.Ftp.Tests" "$@" 2>&1 | tee "$LOG"
rc=${PIPESTATUS[0]}
sed -nE 's/.*Failed: +([0-9]+), Passed: +([0-9]+), Skipped: +([0-9]+).*/\2 passed, \1 failed, \3 skipped/p' "$LOG" | tail -n 1
exit "$rc"
