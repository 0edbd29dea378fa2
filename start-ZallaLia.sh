#!/usr/bin/env bash
# Starts the ZallaLia strategy (003_NinjaTraderStrategy) in the example host, building it first if
# needed; under Xvfb when DISPLAY is unset. Arguments: chart contract, exchange, TcpPort, AssetList.
# Market events are read from standard input, one a line (see the README).
set -euo pipefail
cd "$(dirname "$0")"
. scripts/mono-env.sh
out=003_NinjaTraderStrategy/example/bin/Debug/net48
[ -f $out/ZallaLiaHost.exe ] || dotnet build 003_NinjaTraderStrategy/example/ZallaLiaHost.csproj -nologo -v q >&2
exec mono $out/ZallaLiaHost.exe "${1:-ES 09-16}" "${2:-Globex}" "${3:-7110}" "${4:-ESU6,YMU6}"
