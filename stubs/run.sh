#!/usr/bin/env bash
# Runs a command beside the stand-ins, started here and stopped when it ends: the central SSH host
# (Debian's sshd on 127.0.0.1:18722, run by this account) and the central server's stand-in on
# https://127.0.0.1:18770 (log: stubs/out/central-server.log). The test material is made first.
# Support codes: PORTABLE_CODES and REDEEM_CODES (comma-separated) override the defaults below.
set -euo pipefail
stubs="$(cd "$(dirname "$0")" && pwd)"
if [ "$(id -u)" = 0 ]; then echo "Run it as an ordinary account: under Mono root cannot start the window." >&2; exit 1; fi
bash "$stubs/make-material.sh"
dotnet build "$stubs/CentralServer" -nologo -v q -clp:NoSummary
/usr/sbin/sshd -D -e -f "$stubs/out/central_sshd_config" 2>>"$stubs/out/central-sshd.log" &
sshd=$!
dotnet "$stubs/CentralServer/bin/Debug/net10.0/CentralServer.dll" "$stubs/out" \
  "${PORTABLE_CODES:-P1001,P1002,P1003,P1004,P1005,P1006}" "${REDEEM_CODES:-R2001,R2002,R2003,R2004}" >>"$stubs/out/central-server.log" 2>&1 &
server=$!
trap 'kill $sshd $server 2>/dev/null; wait 2>/dev/null || true' EXIT
for _ in $(seq 120); do curl -fs --cacert "$stubs/out/ca.crt" https://127.0.0.1:18770/tech -o /dev/null && break; sleep 0.5; done
kill -0 $sshd $server || { echo "The stand-ins did not start: see stubs/out/central-server.log and central-sshd.log" >&2; exit 1; }
"$@"
