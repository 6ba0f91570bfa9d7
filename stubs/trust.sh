#!/usr/bin/env bash
# Stand-in for the public DNS names and TLS certificates of RigRoom's outside servers (release-feed.example,
# accounts.example, rigroom-relay.example, relay.example): maps those names to 127.0.0.1 in /etc/hosts, makes a
# local CA and one server certificate for them (generated here at run time, kept in /var/lib/rigroom-stubs, never
# committed) and trusts the CA system-wide with update-ca-certificates, which also syncs Mono's store (cert-sync).
# Run as root; running it again changes nothing. stubs/Servers serves HTTPS with the certificate made here.
set -euo pipefail

names=(release-feed.example accounts.example rigroom-relay.example relay.example)
dir=/var/lib/rigroom-stubs
anchor=/usr/local/share/ca-certificates/rigroom-stubs-ca.crt

if [ "$(id -u)" != 0 ]; then
  echo "trust.sh must run as root." >&2
  exit 1
fi

for name in "${names[@]}"; do
  grep -Eq "^127\.0\.0\.1[[:space:]]+(.*[[:space:]])?${name//./\\.}([[:space:]]|$)" /etc/hosts ||
    printf '127.0.0.1 %s\n' "$name" >>/etc/hosts
done

mkdir -p "$dir"
chmod 755 "$dir"
if [ ! -s "$dir/ca.crt" ] || [ ! -s "$dir/ca.key" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -sha256 \
    -subj "/CN=RigRoom stand-in CA" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
    -keyout "$dir/ca.key" -out "$dir/ca.crt" 2>/dev/null
  chmod 600 "$dir/ca.key"
  rm -f "$dir/server.crt"
fi

san=$(printf 'DNS:%s,' "${names[@]}")
san=${san%,}
if [ ! -s "$dir/server.crt" ] || [ ! -s "$dir/server.key" ] ||
   ! openssl verify -CAfile "$dir/ca.crt" "$dir/server.crt" >/dev/null 2>&1 ||
   ! openssl x509 -in "$dir/server.crt" -noout -checkend 86400 >/dev/null ||
   [ "$(openssl x509 -in "$dir/server.crt" -noout -ext subjectAltName | tail -n +2 | tr -d ' ')" != "$san" ]; then
  openssl req -newkey rsa:2048 -nodes -sha256 -subj "/CN=${names[0]}" \
    -keyout "$dir/server.key" -out "$dir/server.csr" 2>/dev/null
  printf 'subjectAltName=%s\nbasicConstraints=CA:FALSE\nkeyUsage=critical,digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\n' "$san" >"$dir/server.ext"
  openssl x509 -req -in "$dir/server.csr" -CA "$dir/ca.crt" -CAkey "$dir/ca.key" -CAcreateserial \
    -days 825 -sha256 -extfile "$dir/server.ext" -out "$dir/server.crt" 2>/dev/null
  rm -f "$dir/server.csr" "$dir/server.ext"
  chmod 600 "$dir/server.key"
fi

# update-ca-certificates also runs Mono's cert-sync hook (and Mono installed later syncs the system store itself).
if ! cmp -s "$dir/ca.crt" "$anchor"; then
  mkdir -p "$(dirname "$anchor")"
  cp "$dir/ca.crt" "$anchor"
  update-ca-certificates >/dev/null
fi
echo "stand-in hosts and certificate ready in $dir"
