#!/bin/bash
# Builds, runs FMS.exe --self-test under Xvfb and the headless export test, then prints
# "N passed, 0 failed" counted from their results.
set -e
cd "$(dirname "$0")/.."
dotnet build src/FMS.csproj -c Release -nologo -v q
out=src/bin/Release/net48
rm -rf "$out/qa"
code=0; xvfb-run -a mono "$out/FMS.exe" --self-test || code=$?
if [ "$code" != 0 ] || [ -e "$out/qa/test-failure.txt" ]; then cat "$out/qa/test-failure.txt" 2>/dev/null; echo "self-test exit code $code"; exit 1; fi
passed=$(head -1 "$out/qa/test-results.txt" | tr -d '\r' | sed 's/^ALL PASSED: //')
exported=$(bash tests/export.sh "$out/FMS.exe")
echo "$((passed + exported)) passed, 0 failed"
