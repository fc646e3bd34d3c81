#!/usr/bin/env bash
# Builds the program, its self-tests and the API stand-in, writes the registry values (stubs/registry.sh),
# points the update host www.quavezo.com at this machine, starts the API stand-in on http://localhost and
# https://localhost:443 with a certificate for that host that Mono trusts, then under Xvfb runs the self-tests
# (`test`) or the program (`start`, with --target local), and stops the stand-in after.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build src/updater-self-test/updater-self-test.csproj -nologo -v q
dotnet build stubs/api-server/api-server.csproj -nologo -v q -o stubs/api-server/bin/out
bash stubs/registry.sh
out="$PWD/src/app.windows/bin/Debug/net48"
case "${1:-test}" in
  test) home="$(mktemp -d)" installers="$(mktemp -d)" ;;
  *) home="$HOME" installers="$PWD/stubs/api-server/bin/installers" && mkdir -p "$installers" ;;
esac
for name in www.quavezo.com quavezo.com; do
  awk -v name="$name" '{ for (i = 2; i <= NF; i++) if ($i == name) found = 1 } END { exit !found }' /etc/hosts || echo "127.0.0.1 $name" >> /etc/hosts
done
certificate="$PWD/stubs/api-server/bin/quavezo"
[ -f "$certificate.pem" ] || openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=www.quavezo.com \
  -addext subjectAltName=DNS:www.quavezo.com,DNS:quavezo.com -keyout "$certificate.key" -out "$certificate.pem" 2> /dev/null
HOME="$home" cert-sync --quiet --user "$certificate.pem"
Kestrel__Certificates__Default__Path="$certificate.pem" Kestrel__Certificates__Default__KeyPath="$certificate.key" \
  dotnet stubs/api-server/bin/out/api-server.dll --urls "http://localhost;https://localhost:443" --installers "$installers" --public-key "$out/update-publisher.spki" &
server=$!
trap 'kill $server' EXIT
for _ in $(seq 100); do (exec 3<>/dev/tcp/localhost/80) 2>/dev/null && break; sleep 0.2; done
cd "$out"
case "${1:-test}" in
  test) HOME="$home" xvfb-run -a mono updater-self-test.exe --installers "$installers" ;;
  start) xvfb-run -a -s "-screen 0 1400x1000x24" mono Mustamsakati.exe --target local ;;
esac
