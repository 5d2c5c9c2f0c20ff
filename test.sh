#!/usr/bin/env bash
# Builds everything from a clean checkout and runs all tests under Mono, on an X display (Xvfb).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/Jalsator.Tests/Jalsator.Tests.csproj -nologo -v q
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
results="$(mktemp)"
status=0
xvfb-run -a -s "-screen 0 1280x800x24" mono "$runner" tests/Jalsator.Tests/bin/Debug/net48/Jalsator.Tests.dll \
    -noshadow -parallel none -xml "$results" || status=$?
# The closing line that CI reads: N passed, N failed.
passed=$(grep -o '<assembly [^>]*' "$results" | grep -o ' passed="[0-9]*"' | grep -o '[0-9]*' || echo 0)
failed=$(grep -o '<assembly [^>]*' "$results" | grep -o ' failed="[0-9]*"' | grep -o '[0-9]*' || echo 0)
rm -f "$results"
echo "${passed:-0} passed, ${failed:-0} failed"
exit $status
