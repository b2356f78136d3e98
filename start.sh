#!/usr/bin/env bash
# Starts the program on the current X display with its stand-ins (see README.md): builds it,
# starts one Galdavio device stand-in (GALDAVIO_NAME, GALDAVIO_PORT and GALDAVIO_SCREEN set it up)
# and runs the program under Mono with the pty shim preloaded.
set -eu
cd "$(dirname "$0")"
dotnet build src -nologo -v q
out="$PWD/src/bin/Debug/net48"
"$out/galdavio-device" &
device=$!
trap 'kill $device' EXIT
LD_PRELOAD="$out/libptyshim.so" mono "$out/GaldavioCalibrator.exe"
