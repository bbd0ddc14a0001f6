#!/bin/bash
# Builds the site and its tests, starts the program (scripts/start.sh) and runs the tests under Mono
set -e -o pipefail
cd "$(dirname "$0")/.."
dotnet build tests/Security.Tests.csproj -nologo -v q
bash scripts/start.sh
LD_LIBRARY_PATH="$PWD/src/bin" mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/bin/Security.Tests.dll -noshadow | tee run/xunit.log
awk '/Total:/ { gsub(",", ""); print $3 - $7 - $9 " passed, " $5 + $7 " failed" }' run/xunit.log
