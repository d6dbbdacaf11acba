#!/usr/bin/env bash
# Starts PelroTec.exe under Mono in the mode given (none: the operator window), e.g.
#   ./start.sh --setup      ./start.sh --agent      ./start.sh --tray
# Builds it, runs a copy in out/mono with the Windows DLLs mapped to stubs/, starts Xvfb on :99
# when there is no display, and the server stand-in on 127.0.0.1:$PELROTEC_PORT (5080) when it is
# not running. A first start points the operator settings at that server.
set -euo pipefail
cd "$(dirname "$0")"
port=${PELROTEC_PORT:-5080}
dotnet build src/PelroTec.csproj -nologo -v q -clp:ErrorsOnly
[ -f stubs/native/Makefile ] && make -s -C stubs/native
mkdir -p out/mono
# Replace changed files by renaming, so that a copy already running keeps its own files.
for f in src/bin/Debug/net48/*; do
  t="out/mono/$(basename "$f")"
  cmp -s "$f" "$t" || { cp "$f" "$t.new" && mv -f "$t.new" "$t"; }
done
stubs/mono/map out/mono
# What the server stand-in hands out: the setup packages (see stubs/msiexec) and the updates.
mkdir -p out/files
if [ ! -f out/files/host.msi ] || [ -n "$(find out/mono -newer out/files/host.msi -print -quit)" ]; then
  tar -czf out/files/host.msi -C out/mono . && cp out/files/host.msi out/files/operator.msi
  cp out/mono/PelroTec.exe out/files/host.exe && cp out/mono/PelroTec.exe out/files/operator.exe
fi
export PATH="$PWD/stubs/msiexec:$PATH"
# Turkish letters: Mono's WinForms needs a UTF-8 locale, and reads the keyboard map once at its start, so
# the Xvfb started here gets the Turkish layout first (-noreset keeps it when setxkbmap disconnects).
[ "$(locale charmap 2>/dev/null)" = UTF-8 ] || export LC_ALL=C.UTF-8
if [ -z "${DISPLAY:-}" ]; then
  export DISPLAY=:99
  pgrep -f "Xvfb :99" >/dev/null || { Xvfb :99 -noreset -screen 0 1280x800x24 >/dev/null 2>&1 & sleep 1; setxkbmap tr || true; }
fi
if [ -d stubs/server ] && ! curl -sf "http://127.0.0.1:$port/api/health" >/dev/null; then
  stubs/server/run "$port" --files "$PWD/out/files" >out/server.log 2>&1 &
  for _ in $(seq 60); do curl -sf "http://127.0.0.1:$port/api/health" >/dev/null && break; sleep 0.5; done
fi
settings="${XDG_CONFIG_HOME:-$HOME/.config}/PelroTec/operator.json"
if [ ! -f "$settings" ]; then
  mkdir -p "$(dirname "$settings")"
  echo "{\"server\": \"http://127.0.0.1:$port\"}" >"$settings"
fi
exec mono out/mono/PelroTec.exe "$@"
