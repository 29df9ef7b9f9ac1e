#!/usr/bin/env bash
# Brings up the stand-ins, builds MailPopup and its tests, then runs the tests under Mono on a
# virtual X display.
set -euo pipefail
cd "$(dirname "$0")/.."
bash stubs/setup.sh
dotnet build tests/MailPopup.Tests.csproj -c Release -nologo -v quiet
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
log=$(mktemp)
status=0
timeout 1800 xvfb-run -a -s "-screen 0 1280x800x24" mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/bin/Release/net48/MailPopup.Tests.dll -noshadow "$@" 2>&1 | tee "$log" || status=$?
summary=$(grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*, Skipped: [0-9]*' "$log" | tail -n 1)
read -r total errors failed skipped <<<"$(echo "$summary" | tr -dc '0-9 ' | tr -s ' ')"
echo "$((total - failed - skipped)) passed, $failed failed, $skipped skipped"
[ "$status" -eq 0 ] && [ "$errors" -eq 0 ] && [ "$total" -gt 0 ]
