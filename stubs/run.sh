#!/usr/bin/env bash
# Builds the program, its self-tests and the API stand-in, writes the registry values (stubs/registry.sh),
# starts the API stand-in on http://localhost, then under Xvfb runs the self-tests (`test`) or the program
# (`start`, with --target local), and stops the stand-in after.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build src/updater-self-test/updater-self-test.csproj -nologo -v q
dotnet build stubs/api-server/api-server.csproj -nologo -v q -o stubs/api-server/bin/out
bash stubs/registry.sh
out="$PWD/src/app.windows/bin/Debug/net48"
installers="$(mktemp -d)"
dotnet stubs/api-server/bin/out/api-server.dll --urls http://localhost --installers "$installers" --public-key "$out/update-publisher.spki" &
server=$!
trap 'kill $server' EXIT
for _ in $(seq 100); do (exec 3<>/dev/tcp/localhost/80) 2>/dev/null && break; sleep 0.2; done
cd "$out"
case "${1:-test}" in
  test) HOME="$(mktemp -d)" xvfb-run -a mono updater-self-test.exe --installers "$installers" ;;
  start) xvfb-run -a -s "-screen 0 1400x1000x24" mono Mustamsakati.exe --target local ;;
esac
