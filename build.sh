#!/usr/bin/env bash
# Builds the solution and runs the tests under Mono (in Xvfb for the WinForms parts).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build ObnoDex.sln -c Release -nologo -v q
out=tests/bin/Release/net48
log=$(mktemp)
status=0
xvfb-run -a mono "$out/xunit.console.exe" "$out/ObnoDex.Tests.dll" -noshadow -parallel none 2>&1 | tee "$log" || status=$?
# The plain closing line that any reader of the log understands.
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$log" | tail -1 |
  { read -r total errors failed skipped && echo "$((total - failed - skipped)) passed, $((failed + errors)) failed, $skipped skipped"; } || true
rm -f "$log"
exit $status
