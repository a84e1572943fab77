#!/usr/bin/env bash
# Builds the solution and runs every test under Mono with xunit's console runner.
# Prints the closing line "N passed, N failed"; exits non-zero when the build or a test fails.
set -uo pipefail
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
# The plug-in keeps its Settings under the user's application-data folder: a fresh one for each run.
export XDG_CONFIG_HOME="$(mktemp -d)"
# No test reaches past this machine: the licence server address defaults to a closed loopback port.
export GARRIZO_LICENSE_BASE_URL="${GARRIZO_LICENSE_BASE_URL:-http://127.0.0.1:9}"
dotnet build GarriZo.sln -c Release -nologo -v q || { echo "0 passed, 1 failed"; exit 1; }
runner="$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48" -name xunit.console.exe | head -1)"
out="$(mktemp)"
mono "$runner" tests/GarriZo.Tests/bin/Release/net48/GarriZo.Tests.dll -noshadow -parallel none 2>&1 | tee "$out"
code=${PIPESTATUS[0]}
summary="$(grep -E 'Total: [0-9]+' "$out" | tail -1)"
total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$summary"); failed=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$summary")
errors=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<<"$summary"); skipped=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<<"$summary")
if [ -z "$summary" ]; then echo "0 passed, 1 failed"; exit 1; fi
failed=$((failed + errors))
echo "$((total - failed - skipped)) passed, $failed failed"
[ "$code" -eq 0 ] && [ "$failed" -eq 0 ]
