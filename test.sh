#!/usr/bin/env bash
# Builds PelroTec, its stand-ins and its tests, then runs the tests under Mono (inside Xvfb when
# there is no display). Ends with "N passed, N failed".
set -uo pipefail
cd "$(dirname "$0")"
make -s -C stubs/native || exit 1
dotnet build stubs/server/PelroTec.Server.csproj -nologo -v q -clp:"ErrorsOnly;NoSummary" || exit 1
dotnet build tests/PelroTec.Tests.csproj -nologo -v q -clp:"ErrorsOnly;NoSummary" || exit 1
out=tests/bin/Debug/net48
stubs/mono/map "$out"
runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
log=$(mktemp)
# The operator settings the tests write go to a folder of their own.
export XDG_CONFIG_HOME=$(mktemp -d)
if [ -z "${DISPLAY:-}" ]; then
  # A display of its own: the first number that no X server holds.
  for n in $(seq 90 150); do [ -e "/tmp/.X$n-lock" ] || [ -e "/tmp/.X11-unix/X$n" ] || break; done
  Xvfb ":$n" -screen 0 1280x800x24 -nolisten tcp >/dev/null 2>&1 &
  xvfb=$!
  trap 'kill $xvfb 2>/dev/null' EXIT
  for _ in $(seq 100); do [ -S "/tmp/.X11-unix/X$n" ] && break; sleep 0.1; done
  export DISPLAY=":$n"
fi
mono "$runner" "$out/PelroTec.Tests.dll" -noshadow -parallel none 2>&1 | tee "$log"
code=${PIPESTATUS[0]}
summary=$(grep -Eo 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+' "$log" | tail -1)
read -r total errors failed skipped <<<"$(echo "$summary" | grep -Eo '[0-9]+' | tr '\n' ' ')"
rm -f "$log"
if [ -z "${total:-}" ]; then echo "0 passed, 1 failed"; exit 1; fi
echo "$((total - failed - skipped)) passed, $((failed + errors)) failed, $skipped skipped"
[ "$code" -eq 0 ] && [ "$((failed + errors))" -eq 0 ]
