#!/bin/sh
# Builds the program and its tests, then runs every test under Mono inside a virtual display.
set -e
cd "$(dirname "$0")"
dotnet build tests/Tests.csproj -nologo -v q
runner=$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472" -name xunit.console.exe)
exec xvfb-run -a -s "-screen 0 1280x900x24" timeout 1800 mono "$runner" tests/bin/Debug/net48/Tests.dll -parallel none "$@"
