#!/bin/sh
# Builds and starts the program under Mono; without a display it runs inside a virtual one.
set -e
cd "$(dirname "$0")"
dotnet build Program.csproj -nologo -v q
if [ -n "${DISPLAY:-}" ]; then exec mono bin/Debug/net48/Program.exe; fi
exec xvfb-run -a -s "-screen 0 1280x900x24" mono bin/Debug/net48/Program.exe
