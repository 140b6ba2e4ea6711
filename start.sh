#!/usr/bin/env bash
# Starts the host program under Xvfb with the stand-ins it is configured for
# (OnlineSignerLocal.Host/App.config): the card stand-in (stubs/pki), the time-stamp server on
# 127.0.0.1:8888, the update server on 127.0.0.1:8890 over .run/served, and netsh on PATH.
#   ./start.sh          builds, starts everything in the background, waits for the REST API
#   ./start.sh stop     stops what it started (and a host the Updater started again)
set -euo pipefail
cd "$(dirname "$0")"
ROOT=$PWD
RUN=$ROOT/.run
BIN=$ROOT/OnlineSignerLocal.Host/bin/Debug/net48
export DISPLAY=:87
stop() {
  [ -f "$RUN/pids" ] && xargs -r kill 2>/dev/null < "$RUN/pids" || true
  pkill -f "mono .*$BIN/OnlineSignerLocal.Host.exe" 2>/dev/null || true
  pkill -f "$BIN/OnlineSignerLocal.Host.exe" 2>/dev/null || true
  rm -f "$RUN/pids"
}
if [ "${1:-}" = stop ]; then stop; exit 0; fi
stop
./test.sh deps
PKI=$(stubs/pki/make-pki.sh)
dotnet build OnlineSignerLocal.Host -nologo -v q
mkdir -p "$RUN" "$BIN/Certificates"
cp "$PKI/ca.crt" "$BIN/Certificates/TestRoot.cer"
# the update server offers the version of the program folder unless an update was prepared
[ -d "$RUN/served" ] || stubs/update-server/update-server.py prepare "$RUN/served" "$(cat "$BIN/version.v" 2>/dev/null || echo 1.0.0)"
Xvfb $DISPLAY -screen 0 1280x800x24 -nolisten tcp > "$RUN/xvfb.log" 2>&1 & echo $! >> "$RUN/pids"
python3 stubs/tsa/tsa-server.py 8888 > "$RUN/tsa.log" 2>&1 & echo $! >> "$RUN/pids"
stubs/update-server/update-server.py serve "$RUN/served" 8890 > "$RUN/update-server.log" 2>&1 & echo $! >> "$RUN/pids"
sleep 1
(cd "$BIN" && PATH=$ROOT/stubs/netsh:$PATH MONO_IOMAP=all exec mono OnlineSignerLocal.Host.exe) > "$RUN/host.log" 2>&1 < /dev/null &
echo $! >> "$RUN/pids"
for _ in $(seq 60); do
  if curl -sf http://localhost:8085/version > /dev/null; then
    echo "host: http://localhost:8085 (swagger: /swagger), window on $DISPLAY; log: $BIN/logs/OnlineSignerLocal.log"
    exit 0
  fi
  sleep 1
done
echo "the host did not answer; see $RUN/host.log" >&2
exit 1
