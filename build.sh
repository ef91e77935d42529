#!/usr/bin/env bash
# Builds the whole solution and runs every test project under Mono (in Xvfb, for Windows Forms code).
# Prints one closing line "N passed, N failed" from the xunit runners' totals; exits non-zero on a failure.
set -uo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build Brabefen.slnx -c Release -nologo -v q || exit 1
runner=$(ls -d "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
passed=0; failed=0; rc=0
for dll in tests/*/bin/Release/*.Tests.dll; do
  [ -f "$dll" ] || continue
  log=$(mktemp)
  timeout 600 xvfb-run -a mono "$runner" "$dll" -noshadow -parallel none 2>&1 | tee "$log"
  [ "${PIPESTATUS[0]}" -eq 0 ] || rc=1
  total=$(grep -oE 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+' "$log" | tail -1)
  if [ -z "$total" ]; then rc=1; continue; fi
  t=$(echo "$total" | sed -E 's/Total: ([0-9]+), Errors: ([0-9]+), Failed: ([0-9]+), Skipped: ([0-9]+)/\1 \2 \3 \4/')
  set -- $t
  passed=$((passed + $1 - $3 - $4)); failed=$((failed + $3 + $2))
  rm -f "$log"
done
[ "$failed" -eq 0 ] || rc=1
echo "$passed passed, $failed failed"
exit $rc
