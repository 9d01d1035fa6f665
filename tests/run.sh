#!/bin/sh
# Builds everything and runs the tests under Mono with an X display; ends with "N passed, N failed".
set -e
cd "$(dirname "$0")/.."
dotnet build tests/MosswartMassacre.Tests.csproj -v q -nologo
dotnet build examples/Host/Host.csproj -v q -nologo
(cd stubs/server && npm ci --no-audit --no-fund --silent)
runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
out=$(mktemp)
set +e
MONO_IOMAP=all xvfb-run -a mono "$runner" tests/bin/Debug/net48/MosswartMassacre.Tests.dll -noshadow -parallel none "$@" | tee "$out"
status=$?
set -e
awk '/Total: /{gsub(",",""); for(i=1;i<=NF;i++){if($i=="Total:")t=$(i+1); if($i=="Failed:")f=$(i+1); if($i=="Errors:")e=$(i+1)}} END{print (t-f-e) " passed, " (f+e) " failed"}' "$out"
rm -f "$out"
exit $status
