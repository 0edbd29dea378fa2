#!/usr/bin/env bash
# Installs what is missing (as root), builds every part, stand-in and test, and runs all the tests.
set -euo pipefail
cd "$(dirname "$0")"
. scripts/mono-env.sh
trap '[ -z "${XVFB_PID:-}" ] || kill ${OPENBOX_PID:-} "$XVFB_PID" 2>/dev/null || true' EXIT

dotnet build Program.sln -nologo -v q
runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
set +e
(cd tests/bin/Debug/net48 && mono "$runner" Tests.dll -noappdomain -parallel none) | tee /tmp/program-tests.log
rc=${PIPESTATUS[0]}
set -e
total=$(sed -n 's/.*Tests  Total: \([0-9]*\).*/\1/p' /tmp/program-tests.log | tail -1)
failed=$(sed -n 's/.*Failed: \([0-9]*\).*/\1/p' /tmp/program-tests.log | tail -1)
errors=$(sed -n 's/.*Errors: \([0-9]*\),.*/\1/p' /tmp/program-tests.log | tail -1)
echo "tests: $(( ${total:-0} - ${failed:-0} )) passed, $(( ${failed:-0} + ${errors:-0} )) failed"
exit $rc
