#!/usr/bin/env bash
# Starts tiMngr (002_tiMngr), building it first if needed; under Xvfb when DISPLAY is unset.
set -euo pipefail
cd "$(dirname "$0")"
. scripts/mono-env.sh
out=002_tiMngr/bin/Debug/net48
[ -f $out/tiMngr.exe ] || dotnet build 002_tiMngr/tiMngr.csproj -nologo -v q
mkdir -p /tymdata/logfiles
# Mono names every other Mono process after its runtime binary, so tiMngr's check for a copy of
# itself already running finds none; a copy of the runtime named tiMngr carries that name.
[ -x $out/tiMngr ] || cp "$(readlink -f "$(command -v mono)")" $out/tiMngr
exec $out/tiMngr $out/tiMngr.exe
