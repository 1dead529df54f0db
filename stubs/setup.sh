#!/usr/bin/env bash
# Starts the server stand-ins on this machine (run as root): the app's host names point here
# through /etc/hosts, the stand-in CA is trusted, and stubs/Backend runs in the background
# until its relay and HTTPS ports answer. --fresh starts from the seed again.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
data=${RENSAZA_BACKEND_DIR:-/tmp/rensaza-backend}
hosts="relay.example relay2.example portal.example www.portal.example app.portal.example app2.portal.example stage.portal.example votes.example feedback.example"

grep -q "# rensaza stand-ins" /etc/hosts || echo "127.0.0.1 $hosts # rensaza stand-ins" >> /etc/hosts

if [ -f "$data/backend.pid" ]; then
  kill "$(cat "$data/backend.pid")" 2>/dev/null || true
  sleep 1
fi
mkdir -p "$data"
[ "${1:-}" = "--fresh" ] && rm -f "$data"/backend.sqlite*

dotnet build "$here/Backend/Backend.csproj" -c Release -o "$data/bin" -v quiet -nologo > "$data/build.log" 2>&1 || { cat "$data/build.log"; exit 1; }
RENSAZA_BACKEND_DIR="$data" nohup dotnet "$data/bin/Backend.dll" > "$data/backend.log" 2>&1 &
echo $! > "$data/backend.pid"

for _ in $(seq 1 60); do
  if [ -f "$data/rensaza-ca.crt" ] && (exec 3<>/dev/tcp/localhost/65432) 2>/dev/null && (exec 3<>/dev/tcp/localhost/443) 2>/dev/null; then
    if ! cmp -s "$data/rensaza-ca.crt" /usr/local/share/ca-certificates/rensaza-stand-in-ca.crt; then
      cp "$data/rensaza-ca.crt" /usr/local/share/ca-certificates/rensaza-stand-in-ca.crt
      update-ca-certificates > /dev/null 2>&1
    fi
    echo "Backend stand-in running (pid $(cat "$data/backend.pid"), data $data)"
    exit 0
  fi
  sleep 1
done
echo "Backend stand-in did not start:"; cat "$data/backend.log"; exit 1
