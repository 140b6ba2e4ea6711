#!/usr/bin/env bash
# Installs what this machine lacks, makes the test PKI (stubs/pki), builds the solution and runs
# every test under Mono and Xvfb.   ./test.sh        (./test.sh deps: only the installs)
set -euo pipefail
cd "$(dirname "$0")"
need=()
for p in mono-complete xvfb xauth libgdiplus openssl poppler-utils python3 curl; do
  dpkg -s "$p" >/dev/null 2>&1 || need+=("$p")
done
if [ ${#need[@]} -gt 0 ]; then
  sudo=$([ "$(id -u)" = 0 ] || echo sudo)
  $sudo apt-get update -qq
  DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y -qq "${need[@]}"
fi
[ "${1:-}" = deps ] && exit 0
stubs/pki/make-pki.sh >/dev/null
dotnet build OnlineSignerLocal.sln -nologo -v q
xvfb-run -a dotnet test OnlineSignerLocal.sln --no-build -nologo
