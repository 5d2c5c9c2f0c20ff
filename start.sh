#!/usr/bin/env bash
# Starts Jalsator under Mono with the stand-ins of this machine; arguments go to Jalsator.exe.
# The portal stand-in (stubs/Portaal) runs on 127.0.0.1:$PORTAAL_PORT while the program runs.
# Without a DISPLAY it runs on a virtual one (Xvfb).
set -euo pipefail
cd "$(dirname "$0")"
exe=src/bin/Debug/net48/Jalsator.exe
portal=stubs/Portaal/bin/Debug/net48/Portaal.exe
[ -f "$exe" ] || dotnet build src/Jalsator.csproj -nologo -v q
[ -f "$portal" ] || dotnet build stubs/Portaal/Portaal.csproj -nologo -v q
run="${JALSATOR_RUN:-$PWD/run}"
port="${PORTAAL_PORT:-8470}"
mkdir -p "$run"
mono "$portal" 127.0.0.1 "$port" "$run/portaal-toestand.json" >> "$run/portaal.log" 2>&1 &
portal_pid=$!
trap 'kill $portal_pid 2>/dev/null || true' EXIT
export JALSATOR_BASE="http://127.0.0.1:$port"
# One stand-in printer (stubs/winapi): a job lands as a file in run/printers/Bonprinter.
export WINSPOOL_DIR="${WINSPOOL_DIR:-$run/printers}"
mkdir -p "$WINSPOOL_DIR/Bonprinter"
# The stand-in sound mixer (stubs/NAudio): everything at 100 %, not muted; edit the file to change it.
export MIXER_FILE="${MIXER_FILE:-$run/mixer.txt}"
[ -f "$MIXER_FILE" ] || printf 'master=100\nmaster-muted=no\nsession=yes\nsession-active=yes\nsession-level=100\nsession-muted=no\n' > "$MIXER_FILE"
export JALSATOR_DATA="${JALSATOR_DATA:-$run/data}"
if [ -n "${DISPLAY:-}" ]; then mono "$exe" "$@"
else xvfb-run -a -s "-screen 0 1280x800x24" mono "$exe" "$@"; fi
