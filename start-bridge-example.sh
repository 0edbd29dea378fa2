#!/usr/bin/env bash
# Runs the bridge's example caller (001_bwfcombridge), building it first if needed. Argument: the
# symbol to subscribe (MSFT by default). The bridge writes its logs under ./logs.
set -euo pipefail
cd "$(dirname "$0")"
. scripts/mono-env.sh
out=001_bwfcombridge/example/bin/Debug/net48
[ -f $out/BridgeExample.exe ] || dotnet build 001_bwfcombridge/example/BridgeExample.csproj -nologo -v q >&2
cd $out
exec mono BridgeExample.exe "${1:-MSFT}"
