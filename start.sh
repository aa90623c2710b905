#!/usr/bin/env bash
# Starts the program as its user runs it: builds, starts the cloud stand-in (stubs/CloudServer, port 5080, its
# data file cloud.json) unless one is already listening, then runs FBoxOpcServer3.exe under Mono on the display
# in DISPLAY. Arguments go to the program (/debug, /start, /stop, or a message).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build FBoxOpcServer.slnx -nologo -v q >/dev/null

if ! (exec 3<>/dev/tcp/127.0.0.1/5080) 2>/dev/null; then
  (cd stubs/CloudServer/bin/Debug/net48 && exec mono CloudServer.exe 5080 cloud.json) &
  cloud=$!
  trap 'kill $cloud 2>/dev/null' EXIT
  sleep 2
fi

cd 002_FBoxOpcServer/bin/Debug/net48
MONO_IOMAP=all mono FBoxOpcServer3.exe "$@"
