#!/usr/bin/env bash
# Starts the DorteRo stand-in (not the real server) on https://127.0.0.1:443 for sendPdbs.exe.
# Usage: bash stubs/DorteRo/start.sh EMAIL PASSWORD DATABASE [DATABASE ...]
# Installs what is missing (Mono, cert-sync, openssl, curl) from Debian's packages.
# Makes a certificate for *.dortero.com that Mono trusts, maps DATABASE.dortero.com to 127.0.0.1
# in /etc/hosts, and records the server's pid in $DORTERO_HOME/dortero.pid (stop: kill that pid).
# Stored symbols land in $DORTERO_HOME/data/DATABASE/APP-VERSION/.
set -euo pipefail
[ $# -ge 3 ] || { echo "usage: $0 EMAIL PASSWORD DATABASE [DATABASE ...]"; exit 2; }
email=$1; password=$2; shift 2
here=$(cd "$(dirname "$0")" && pwd)
if ! dpkg -s mono-devel ca-certificates-mono openssl curl >/dev/null 2>&1; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y mono-devel ca-certificates-mono openssl curl
fi
home=${DORTERO_HOME:-/tmp/dortero}
mkdir -p "$home/data"

if [ -f "$home/dortero.pid" ]; then kill "$(cat "$home/dortero.pid")" 2>/dev/null || true; rm -f "$home/dortero.pid"; sleep 1; fi

if [ ! -f "$home/server.pfx" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=DorteRo stand-in CA" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
    -keyout "$home/ca.key" -out "$home/ca.crt" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=*.dortero.com" -keyout "$home/server.key" -out "$home/server.csr" 2>/dev/null
  printf 'subjectAltName=DNS:*.dortero.com,DNS:dortero.com\nextendedKeyUsage=serverAuth\n' > "$home/server.ext"
  openssl x509 -req -in "$home/server.csr" -CA "$home/ca.crt" -CAkey "$home/ca.key" -CAcreateserial \
    -days 3650 -extfile "$home/server.ext" -out "$home/server.crt" 2>/dev/null
  openssl pkcs12 -export -inkey "$home/server.key" -in "$home/server.crt" -passout pass:dortero -out "$home/server.pfx"
fi
cert-sync --quiet --user "$home/ca.crt"

for db in "$@"; do
  grep -qE "^127\.0\.0\.1[[:space:]]+$db\.dortero\.com\$" /etc/hosts || echo "127.0.0.1 $db.dortero.com" >> /etc/hosts
done

dotnet build "$here/DorteRo.csproj" -nologo -v q -o "$home/bin" >/dev/null
nohup dotnet "$home/bin/DorteRo.dll" "$home/data" "$home/server.pfx" dortero "$email:$password" > "$home/dortero.log" 2>&1 &
echo $! > "$home/dortero.pid"
for _ in $(seq 1 60); do
  curl -s -o /dev/null --cacert "$home/ca.crt" "https://$1.dortero.com/" && { echo "DorteRo stand-in on https://127.0.0.1:443 (pid $(cat "$home/dortero.pid"))"; exit 0; }
  sleep 0.5
done
echo "DorteRo stand-in did not start; see $home/dortero.log"; exit 1
