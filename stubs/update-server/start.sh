#!/usr/bin/env bash
# Starts the update server stand-in in the background (as root): builds the stand-in installer,
# maps updates.vendor.example to 127.0.0.1 in /etc/hosts and trusts the server's certificate
# (system store and Mono's). Its log is /tmp/update-server.log.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
dotnet build -v q -nologo "$here/../installer/installer.csproj" >/dev/null
cert=/usr/local/share/ca-certificates/updates.vendor.example.crt
rm -f "$cert"
pkill -f "update-server/server.py" || true
nohup python3 "$here/server.py" --installer "$here/../installer/bin/Debug/net48/setup.exe" --cert "$cert" >/tmp/update-server.log 2>&1 &
for i in $(seq 50); do grep -q serving /tmp/update-server.log 2>/dev/null && break; sleep 0.2; done
grep -q serving /tmp/update-server.log || { cat /tmp/update-server.log; exit 1; }
grep -q " updates.vendor.example$" /etc/hosts || echo "127.0.0.1 updates.vendor.example" >> /etc/hosts
update-ca-certificates >/dev/null 2>&1
cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
