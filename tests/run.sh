#!/usr/bin/env bash
# The test command: builds, makes the PBX stand-in's certificate, starts the stand-in (stubs/pbx) on
# localhost, runs the tests against it with SSL_CERT_FILE at its trust bundle, and stops it.
set -euo pipefail
cd "$(dirname "$0")/.."
bash stubs/pbx/make-cert.sh
export SSL_CERT_FILE="$PWD/stubs/pbx/cert/bundle.pem"
dotnet build stubs/pbx
dotnet build tests
dotnet stubs/pbx/bin/Debug/net10.0/PbxStandIn.dll &
pbx=$!
trap 'kill $pbx 2>/dev/null || true' EXIT
for try in $(seq 50); do
  curl -s -o /dev/null http://localhost:18080/ && break
  sleep 0.2
done
out=$(mktemp)
status=0
dotnet test tests --no-build | tee "$out" || status=$?
# The summary as one plain line: N passed, N failed.
sed -n 's/.*Failed: *\([0-9]*\), Passed: *\([0-9]*\),.*/\2 passed, \1 failed/p' "$out"
exit $status
