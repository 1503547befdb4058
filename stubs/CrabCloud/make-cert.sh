#!/bin/sh
# Stand-in for the CrabCloud server: makes the loopback TLS certificate its OTA https endpoint uses.
# Usage: make-cert.sh [OUT_DIR] [PFX_PASSWORD]  -> OUT_DIR/crabcloud.{key,crt,pfx}; Mono (this user) then trusts the crt.
set -eu
out="${1:-.}"; pass="${2:-crabcloud}"
mkdir -p "$out"
openssl genpkey -quiet -algorithm RSA -pkeyopt rsa_keygen_bits:2048 -out "$out/crabcloud.key"
openssl req -x509 -key "$out/crabcloud.key" -sha256 -days 825 -nodes \
  -out "$out/crabcloud.crt" -subj "/CN=127.0.0.1" \
  -addext "subjectAltName=IP:127.0.0.1" -addext "basicConstraints=critical,CA:TRUE" \
  -addext "keyUsage=critical,digitalSignature,keyEncipherment,keyCertSign" -addext "extendedKeyUsage=serverAuth"
openssl pkcs12 -export -out "$out/crabcloud.pfx" -inkey "$out/crabcloud.key" -in "$out/crabcloud.crt" -passout "pass:$pass" \
  -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1
# Mono's user trust store (~/.config/.mono/new-certs/Trust) is what its HttpClient validates against.
# An older stand-in cert has the same subject hash; cert-sync only drops it without adding the new one,
# so it is removed first.
rm -f "$HOME/.config/.mono/new-certs/Trust/$(openssl x509 -noout -subject_hash -in "$out/crabcloud.crt").0"
cert-sync --quiet --user "$out/crabcloud.crt"
echo "$out/crabcloud.pfx (password: $pass)"
