#!/usr/bin/env bash
# Stand-in for the OCSP responder (test use only): Debian's openssl ocsp serving the test CA's index
# (stubs/pki), asked on 127.0.0.1 (openssl listens on every interface), signing with the test responder certificate and naming it by key hash.
# openssl reads the index again when it changes (stubs/pki/make-pki.sh revoke | unrevoke).
#   stubs/ocsp/ocsp-responder.sh [port [index]]   (port 8889, 0 picks a free one; the index of
#   stubs/pki by default; runs in the foreground)
set -euo pipefail
PKI=${ONLINESIGNER_PKI:-$HOME/.local/share/onlinesigner-test-pki}
exec openssl ocsp -port "${1:-8889}" -index "${2:-$PKI/index.txt}" -CA "$PKI/ca.crt" \
  -rsigner "$PKI/ocsp.crt" -rkey "$PKI/ocsp.key" -resp_key_id -ndays 1
