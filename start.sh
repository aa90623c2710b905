#!/usr/bin/env bash
# Starts the program as its user runs it: builds, then runs FBoxOpcServer.exe under Mono on the display
# in DISPLAY. Arguments go to the program (/debug, /start, /stop, or a message).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build FBoxOpcServer.slnx -nologo -v q >/dev/null

cd 002_FBoxOpcServer/bin/Debug/net48
MONO_IOMAP=all exec mono FBoxOpcServer.exe "$@"
