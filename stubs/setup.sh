#!/usr/bin/env bash
# Makes the stand-ins' self-signed certificate (localhost, activation.example), trusts it in the
# machine's store, and maps activation.example to this machine. Run as root; safe to run again.
set -euo pipefail
here=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
cert="$here/CompanionCloud/.cert"
mkdir -p "$cert"
if [ ! -s "$cert/cloud.crt" ] || [ ! -s "$cert/cloud.key" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=localhost" \
    -addext "subjectAltName=DNS:localhost,DNS:activation.example" \
    -addext "basicConstraints=critical,CA:TRUE" \
    -keyout "$cert/cloud.key" -out "$cert/cloud.crt" 2>/dev/null
fi
cp "$cert/cloud.crt" /usr/local/share/ca-certificates/companion-cloud.crt
update-ca-certificates >/dev/null
grep -qE '^127\.0\.0\.1[[:space:]]+activation\.example$' /etc/hosts || echo "127.0.0.1 activation.example" >> /etc/hosts
