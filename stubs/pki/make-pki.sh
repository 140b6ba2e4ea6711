#!/usr/bin/env bash
# Stand-in for the user's signing smart card and its PKI (test use only).
# Makes, with openssl, a test root CA; one person's signing and authentication certificates (same
# subject, 28-hex-digit serials one apart, the signing policy OID in the extended key usage); an
# OCSP responder certificate and a TSA certificate (critical timeStamping). It then installs them
# the way the card's middleware would: both personal certificates with their private keys into the
# current user's My store under Mono, the root CA into the Trust stores where chains are built from.
# Re-running is harmless: an existing PKI is kept and installed again only where it is missing.
#   stubs/pki/make-pki.sh            make (once) and install; prints the PKI folder
#   stubs/pki/make-pki.sh revoke     mark the signing certificate revoked in the CA index (OCSP)
#   stubs/pki/make-pki.sh unrevoke   mark it valid again
set -euo pipefail
PKI=${ONLINESIGNER_PKI:-$HOME/.local/share/onlinesigner-test-pki}
PASS=test
# Signing policy (in the EKU), as configured in the host's App.config (HostConfiguration/SignPolicyOid).
SIGN_POLICY=1.3.6.1.4.1.57264.1.1
SUBJECT="/C=AZ/O=OnlineSigner Test/CN=Test Person/serialNumber=TP0001"
AUTH_SERIAL=5A1B2C3D4E5F6071000000000A10
SIGN_SERIAL=5A1B2C3D4E5F6071000000000A11
ROOT_SKI=5A1B2C3D4E5F60718293A4B5C6D7E8F9A0B1C2D3
mkdir -p "$PKI"
exec 9>"$PKI/.lock"
flock 9

revoke_state() { # $1 = R or V
  python3 - "$PKI/index.txt" "$SIGN_SERIAL" "$1" <<'PY'
import sys, datetime
path, serial, state = sys.argv[1:]
out = []
for line in open(path):
    f = line.rstrip("\n").split("\t")
    if f[3] == serial:
        f[0] = state
        f[2] = datetime.datetime.utcnow().strftime("%y%m%d%H%M%SZ") + ",keyCompromise" if state == "R" else ""
    out.append("\t".join(f) + "\n")
open(path, "w").writelines(out)
PY
}
case "${1:-}" in
  revoke) revoke_state R; echo "revoked $SIGN_SERIAL"; exit 0;;
  unrevoke) revoke_state V; echo "valid $SIGN_SERIAL"; exit 0;;
esac

# a PKI made by an earlier version of this script (another root key identifier) is made again
if [ ! -f "$PKI/tsa.crt" ] || ! openssl x509 -in "$PKI/ca.crt" -noout -ext subjectKeyIdentifier 2>/dev/null \
    | tr -d ' :\n' | grep -qi "$ROOT_SKI"; then
  cd "$PKI"
  rm -f index.txt* serial*
  : > index.txt
  cat > ca.cnf <<CNF
[ca]
default_ca = test_ca
[test_ca]
dir = $PKI
database = \$dir/index.txt
new_certs_dir = \$dir
serial = \$dir/serial
certificate = \$dir/ca.crt
private_key = \$dir/ca.key
default_md = sha256
default_days = 3650
policy = any
unique_subject = no
copy_extensions = none
[any]
countryName = optional
organizationName = optional
commonName = supplied
serialNumber = optional
[req]
distinguished_name = dn
prompt = no
[dn]
CN = unused
[root]
basicConstraints = critical,CA:TRUE
keyUsage = critical,keyCertSign,cRLSign
# fixed, so that the host's SupportedSignFormatsConfiguration can name this root
subjectKeyIdentifier = $ROOT_SKI
[sign]
basicConstraints = CA:FALSE
keyUsage = critical,nonRepudiation
extendedKeyUsage = $SIGN_POLICY
subjectKeyIdentifier = hash
authorityKeyIdentifier = keyid
[auth]
basicConstraints = CA:FALSE
keyUsage = critical,digitalSignature,keyEncipherment
extendedKeyUsage = clientAuth
subjectKeyIdentifier = hash
authorityKeyIdentifier = keyid
[ocsp_ext]
basicConstraints = CA:FALSE
keyUsage = critical,digitalSignature
extendedKeyUsage = OCSPSigning
[tsa_ext]
basicConstraints = CA:FALSE
keyUsage = critical,digitalSignature,nonRepudiation
extendedKeyUsage = critical,timeStamping
subjectKeyIdentifier = hash
[tsa]
default_tsa = tsa1
[tsa1]
dir = $PKI
serial = \$dir/tsaserial
signer_cert = \$dir/tsa.crt
signer_key = \$dir/tsa.key
signer_digest = sha256
default_policy = 0.4.0.2023.1.1
other_policies = 1.2.3.4.1
digests = sha1, sha256, sha384, sha512
accuracy = secs:1
ordering = no
tsa_name = no
ess_cert_id_chain = no
ess_cert_id_alg = sha1
CNF
  echo 01 > tsaserial
  openssl req -new -x509 -nodes -newkey rsa:2048 -keyout ca.key -out ca.crt -days 3650 -sha256 \
    -subj "/C=AZ/O=OnlineSigner Test/CN=OnlineSigner Test Root CA" -config ca.cnf -extensions root 2>/dev/null
  issue() { # name serial subject extensions
    openssl req -new -nodes -newkey rsa:2048 -keyout "$1.key" -out "$1.csr" -subj "$3" -config ca.cnf 2>/dev/null
    echo "$2" > serial
    openssl ca -batch -notext -config ca.cnf -extensions "$4" -in "$1.csr" -out "$1.crt" 2>/dev/null
    rm -f "$1.csr" "$2.pem"
  }
  issue auth "$AUTH_SERIAL" "$SUBJECT" auth
  issue sign "$SIGN_SERIAL" "$SUBJECT" sign
  issue ocsp 0B0C51 "/C=AZ/O=OnlineSigner Test/CN=OnlineSigner Test OCSP Responder" ocsp_ext
  issue tsa 0B0C52 "/C=AZ/O=OnlineSigner Test/CN=OnlineSigner Test TSA" tsa_ext
  for n in sign auth; do
    openssl pkcs12 -export -in $n.crt -inkey $n.key -out $n.pfx -passout pass:$PASS \
      -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1
  done
  # a PKI made again replaces the earlier one in the stores
  rm -f "$PKI/installed"
fi

if [ ! -f "$PKI/installed" ] || ! ls "$HOME/.config/.mono/certs/MY/" 2>/dev/null | grep -q "$(python3 -c 'import sys; print(bytes.fromhex(sys.argv[1])[::-1].hex().upper())' $SIGN_SERIAL)"; then
  cd "$PKI"
  certs=$HOME/.config/.mono/certs
  for f in "$certs"/My/*.cer "$certs"/Trust/*.cer "$HOME"/.config/.mono/new-certs/Trust/*.0; do
    [ -f "$f" ] || continue
    if openssl x509 -in "$f" -inform "$([ "${f##*.}" = cer ] && echo der || echo pem)" -noout -issuer 2>/dev/null | grep -q "OnlineSigner Test"; then
      rm -f "$f"
    fi
  done
  for n in sign auth; do
    openssl x509 -in $n.crt -outform der -out $n.cer
    certmgr -add -c My $n.cer >/dev/null
    certmgr -importKey -c -p $PASS My $n.pfx >/dev/null
  done
  openssl x509 -in ca.crt -outform der -out ca.cer
  certmgr -add -c Trust ca.cer >/dev/null
  # X509Certificate2.Verify() builds its chain from the hashed folder (as cert-sync fills it)
  mkdir -p "$HOME/.config/.mono/new-certs/Trust"
  openssl x509 -in ca.crt -out "$HOME/.config/.mono/new-certs/Trust/$(openssl x509 -in ca.crt -noout -subject_hash).0" -text
  # new X509Store() opens "MY": on a case-sensitive file system it must be the same folder as "My"
  [ -L "$certs/MY" ] || { rm -rf "$certs/MY"; ln -s My "$certs/MY"; }
  touch installed
fi
echo "$PKI"
