#!/usr/bin/env bash
# Starts GarriZo as Rhino would: the licence server stand-in on a free loopback port, then the host
# example running the GarriZo command. Lines on standard input act as a person's hand (see README);
# arguments (such as --model FILE or more command names) go to the host.
set -uo pipefail
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
dotnet build examples/RhinoHost/RhinoHost.csproj -c Release -nologo -v q >/dev/null || exit 1
dotnet build stubs/LicenseServer/LicenseServer.csproj -c Release -nologo -v q >/dev/null || exit 1
log="$(mktemp)"
mono stubs/LicenseServer/bin/Release/net48/LicenseServer.exe 0 >"$log" 2>&1 &
server=$!
trap 'kill $server 2>/dev/null; echo "--- licence server stand-in:"; cat "$log"; rm -f "$log"' EXIT
for _ in $(seq 100); do
    url="$(grep -o 'http://127.0.0.1:[0-9]*' "$log" | head -1)"
    [ -n "$url" ] && break
    sleep 0.1
done
export GARRIZO_LICENSE_BASE_URL="${GARRIZO_LICENSE_BASE_URL:-$url}"
mono examples/RhinoHost/bin/Release/net48/RhinoHost.exe GarriZo "$@"
