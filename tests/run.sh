#!/usr/bin/env bash
# Builds the program and its tests, then runs the tests under Mono, in an Xvfb of their own when no
# display is set. Ends with "N passed, N failed"; exits non-zero on any failure.
set -euo pipefail
cd "$(dirname "$0")/.."
if [ -z "${DISPLAY:-}" ]; then
    exec xvfb-run -a -s "-screen 0 1024x768x24" bash tests/run.sh "$@"
fi
dotnet build tests/VPNFacile.Tests.csproj -c Release -nologo -v quiet
paquets=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
rapport=$(mktemp)
trap 'rm -f "$rapport"' EXIT
set +e
mono "$paquets/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Release/net48/VPNFacile.Tests.dll -noshadow "$@" | tee "$rapport"
code=${PIPESTATUS[0]}
set -e
ligne=$(grep -E "Total: [0-9]+" "$rapport" | tail -n 1)
total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$ligne")
echecs=$(( $(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<<"$ligne") + $(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$ligne") ))
sautes=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<<"$ligne")
echo "$(( total - echecs - sautes )) passed, $echecs failed"
exit "$code"
