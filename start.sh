#!/usr/bin/env bash
# Starts Jalsator under Mono with the stand-ins of this machine; arguments go to Jalsator.exe.
# Without a DISPLAY it runs on a virtual one (Xvfb).
set -euo pipefail
cd "$(dirname "$0")"
exe=src/bin/Debug/net48/Jalsator.exe
[ -f "$exe" ] || dotnet build src/Jalsator.csproj -nologo -v q
run="${JALSATOR_RUN:-$PWD/run}"
# One stand-in printer (stubs/winapi): a job lands as a file in run/printers/Bonprinter.
export WINSPOOL_DIR="${WINSPOOL_DIR:-$run/printers}"
mkdir -p "$WINSPOOL_DIR/Bonprinter"
# The stand-in sound mixer (stubs/NAudio): everything at 100 %, not muted; edit the file to change it.
export MIXER_FILE="${MIXER_FILE:-$run/mixer.txt}"
[ -f "$MIXER_FILE" ] || printf 'master=100\nmaster-muted=no\nsession=yes\nsession-active=yes\nsession-level=100\nsession-muted=no\n' > "$MIXER_FILE"
export JALSATOR_DATA="${JALSATOR_DATA:-$run/data}"
if [ -n "${DISPLAY:-}" ]; then mono "$exe" "$@"
else xvfb-run -a -s "-screen 0 1280x800x24" mono "$exe" "$@"; fi
