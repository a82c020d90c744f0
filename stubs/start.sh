#!/usr/bin/env bash
# Starts DeviceTesterTool beside the stand-ins: the tracking device behind a pseudo-terminal at
# /dev/ttyUSB9 (or $PORT), the production service on the settings' default URL, and the label
# printers. The stand-ins stop when the window closes. Run as root: the port's link lives under /dev.
set -euo pipefail
cd "$(dirname "$0")/.."
[ -f stubs/ptyshim.so ] || cc -shared -fPIC -o stubs/ptyshim.so stubs/ptyshim.c -ldl
dotnet build DeviceTesterTool.sln -nologo -v q
standin=$PWD/stubs/StandIn/bin/Debug/net48/StandIn.exe
socat pty,raw,echo=0,link="${PORT:-/dev/ttyUSB9}" EXEC:"mono $standin device" &
pids=$!
mono "$standin" service http://localhost:5080/ stubs/StandIn/devices.json &
pids="$pids $!"
mono "$standin" printer &
pids="$pids $!"
trap 'kill $pids' EXIT
LD_PRELOAD=$PWD/stubs/ptyshim.so MONO_IOMAP=all mono src/DeviceTesterTool/bin/Debug/net48/DeviceTesterTool.exe
