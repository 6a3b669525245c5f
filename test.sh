#!/usr/bin/env bash
# Builds the solution and runs the tests under Mono with the xunit console runner.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Measurements2d.sln -c Debug -nologo -v q
runner="$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
log=$(mktemp)
# the tests run with a home folder of their own: no user settings (form layouts, file dialogs) leak in or out
home=$(mktemp -d)
set +e
HOME="$home" xvfb-run -a mono "$runner" tests/Measurements2d.Tests/bin/Debug/net48/Measurements2d.Tests.dll -noappdomain -parallel none 2>&1 | tee "$log"
rc=${PIPESTATUS[0]}
set -e
summary=$(grep -oE 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+' "$log" | tail -1 || true)
total=$(sed -E 's/Total: ([0-9]+).*/\1/' <<<"$summary"); failed=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$summary")
skipped=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<<"$summary")
echo "$(( ${total:-0} - ${failed:-0} - ${skipped:-0} )) passed, ${failed:-0} failed"
rm -rf "$log" "$home"
exit $rc
