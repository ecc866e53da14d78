#!/usr/bin/env bash
# Starts the stand-in player service (stubs/PlayerService) on 127.0.0.1:443 for the player's
# servers: makes the stand-in CA and one certificate for their names, trusts the CA in the system
# store, maps the names to 127.0.0.1 in /etc/hosts, then runs the service in the foreground.
# Extra arguments go to the service (for example --rules FILE, --player-payload DIR).
# With --background it runs in the background, writes its pid to .stand-ins/service.pid and
# returns once it answers; one already running with the same arguments is kept.
set -euo pipefail
repo=$(cd "$(dirname "$0")/.." && pwd)
state="$repo/.stand-ins"
hosts="developer.player-service.example api6.player-service.example license.player-service.example developer.vendor.example api.updates.example release-cdn.example"
background=false
if [ "${1:-}" = "--background" ]; then background=true; shift; fi
mkdir -p "$state"

command -v openssl >/dev/null || { apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq openssl ca-certificates >/dev/null; }
if [ ! -f "$state/ca.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=MisaVex stand-in CA" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
    -keyout "$state/ca-key.pem" -out "$state/ca.pem" 2>/dev/null
  rm -f "$state/service.pem"
fi
if [ ! -f "$state/service.pem" ]; then
  san=$(for host in $hosts; do printf 'DNS:%s,' "$host"; done)
  openssl req -newkey rsa:2048 -nodes -subj "/CN=developer.player-service.example" -keyout "$state/service-key.pem" -out "$state/service.csr" 2>/dev/null
  printf 'subjectAltName=%sIP:127.0.0.1\nextendedKeyUsage=serverAuth\nbasicConstraints=CA:FALSE\n' "$san" > "$state/service.ext"
  openssl x509 -req -in "$state/service.csr" -CA "$state/ca.pem" -CAkey "$state/ca-key.pem" -CAcreateserial -days 825 \
    -extfile "$state/service.ext" -out "$state/service.pem" 2>/dev/null
fi
if ! cmp -s "$state/ca.pem" /usr/local/share/ca-certificates/misavex-stand-in-ca.crt; then
  mkdir -p /usr/local/share/ca-certificates
  cp "$state/ca.pem" /usr/local/share/ca-certificates/misavex-stand-in-ca.crt
  update-ca-certificates >/dev/null 2>&1
fi
for host in $hosts; do
  grep -qE "^127\.0\.0\.1[[:space:]].*[[:space:]]$host([[:space:]]|\$)" /etc/hosts || echo "127.0.0.1 $host" >> /etc/hosts
done

dotnet build "$repo/stubs/PlayerService" -c Release -v q -nologo >/dev/null
run=(dotnet "$repo/stubs/PlayerService/bin/Release/net10.0/PlayerService.dll" --certificate "$state/service.pem" --key "$state/service-key.pem"
  --state "$state" --update-key "$repo/stubs/keys/update-signing-private.pem" "$@")
if ! $background; then exec "${run[@]}"; fi
# A service already running with the same arguments is kept, with its launches and sessions.
if [ -f "$state/service.pid" ] && kill -0 "$(cat "$state/service.pid")" 2>/dev/null; then
  if [ "$(cat "$state/service.args" 2>/dev/null)" = "$*" ]; then echo "stand-in player service already running (pid $(cat "$state/service.pid"))"; exit 0; fi
  kill "$(cat "$state/service.pid")"; sleep 1
fi
printf '%s' "$*" > "$state/service.args"
"${run[@]}" > "$state/service.log" 2>&1 &
echo $! > "$state/service.pid"
for _ in $(seq 1 240); do
  if curl -fsS -o /dev/null "https://developer.vendor.example/downloads/windows-player/updates/none.zip" 2>/dev/null || grep -q "stand-in player service on" "$state/service.log"; then
    echo "stand-in player service started (pid $(cat "$state/service.pid"), log $state/service.log)"; exit 0
  fi
  kill -0 "$(cat "$state/service.pid")" 2>/dev/null || { cat "$state/service.log"; exit 1; }
  sleep 0.5
done
echo "the stand-in player service did not start"; cat "$state/service.log"; exit 1
