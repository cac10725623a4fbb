#!/usr/bin/env bash
# Installs what is missing, starts the stand-ins, builds every part and runs all the tests.
set -euo pipefail
cd "$(dirname "$0")"
if ! dpkg -s mono-devel ca-certificates-mono openssl curl >/dev/null 2>&1; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y mono-devel ca-certificates-mono openssl curl
fi
bash stubs/DorteRo/start.sh tester@example.com secret@1 testdb
trap 'kill "$(cat "${DORTERO_HOME:-/tmp/dortero}/dortero.pid")" 2>/dev/null || true' EXIT
dotnet build Program.sln
dotnet test Program.sln --no-build
