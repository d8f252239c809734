#!/usr/bin/env bash
# Starts it all by hand, from the project's root: a socat pair of pseudo-terminals for the RS-485 line,
# the sensor stand-in serving a frame file (default stubs/IrSensor/frame_32x24.txt) on one end, Modbus_Client on the other.
# Ctrl-C ends all three.
set -e
dir=$(mktemp -d)
dotnet build -v q --nologo
socat pty,raw,echo=0,link=$dir/client pty,raw,echo=0,link=$dir/sensor &
trap 'kill $(jobs -p)' EXIT
sleep 1
dotnet run --no-build --project stubs/IrSensor -- $dir/sensor "${1:-stubs/IrSensor/frame_32x24.txt}" &
sleep 2
dotnet run --no-build --project src/COMM/Modbus_Client -- $dir/client
