#!/usr/bin/env bash
# For the PBX stand-in: makes its self-signed certificate for localhost (cert/cert.pem, cert/key.pem)
# and a trust bundle, cert/bundle.pem: the system's CAs followed by that certificate. Point
# SSL_CERT_FILE at the bundle to trust the stand-in; nothing in the system's store is changed.
set -euo pipefail
dir="$(cd "$(dirname "$0")" && pwd)/cert"
mkdir -p "$dir"
if [ ! -f "$dir/key.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost \
    -addext subjectAltName=DNS:localhost -keyout "$dir/key.pem" -out "$dir/cert.pem" 2>/dev/null
fi
cas="${SSL_CERT_FILE:-/etc/ssl/certs/ca-certificates.crt}"
if [ "$cas" -ef "$dir/bundle.pem" ]; then cas=/etc/ssl/certs/ca-certificates.crt; fi
cat "$cas" "$dir/cert.pem" > "$dir/bundle.pem.new"
mv "$dir/bundle.pem.new" "$dir/bundle.pem"
