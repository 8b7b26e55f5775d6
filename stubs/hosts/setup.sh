#!/usr/bin/env bash
# Setup for the update, file and font host replacement (stubs/hosts/server.py); run as root.
# Makes a local CA and one certificate for updates.vendor.example, media-bucket.storage.example and
# cdn.example (in stubs/hosts/ca, once), points the three names at 127.0.0.1 in /etc/hosts and adds
# the CA to the system's trust; Debian's ca-certificates-mono hook (cert-sync) gives it to Mono.
# (Each CA gets its own name: Mono keeps certificates by subject and would keep an older one.)
set -e
HERE=$(cd "$(dirname "$0")" && pwd)
CA="$HERE/ca"
NAMES="updates.vendor.example media-bucket.storage.example cdn.example"
mkdir -p "$CA"
if [ ! -f "$CA/server.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=VideoSplicerClient local hosts CA $(date +%s)" \
    -keyout "$CA/ca.key" -out "$CA/ca.crt" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=updates.vendor.example" \
    -keyout "$CA/server.key" -out "$CA/server.csr" 2>/dev/null
  printf 'subjectAltName=%s\n' "$(printf 'DNS:%s,' $NAMES | sed 's/,$//')" > "$CA/san.ext"
  openssl x509 -req -in "$CA/server.csr" -CA "$CA/ca.crt" -CAkey "$CA/ca.key" -CAcreateserial \
    -days 3650 -extfile "$CA/san.ext" -out "$CA/server.crt" 2>/dev/null
fi
for n in $NAMES; do
  grep -qE "^127\.0\.0\.1[[:space:]]+$n\$" /etc/hosts || echo "127.0.0.1 $n" >> /etc/hosts
done
cp "$CA/ca.crt" /usr/local/share/ca-certificates/videosplicer-hosts-ca.crt
update-ca-certificates >/dev/null
echo "hosts replacement set up: $NAMES -> 127.0.0.1, CA trusted"
