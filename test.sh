#!/usr/bin/env bash
# Installs what is missing and starts the stand-ins (stubs/DorteRo/start.sh), builds every part and runs all the tests.
set -euo pipefail
cd "$(dirname "$0")"
bash stubs/DorteRo/start.sh tester@example.com secret@1 testdb
trap 'kill "$(cat "${DORTERO_HOME:-/tmp/dortero}/dortero.pid")" 2>/dev/null || true' EXIT
dotnet build Program.sln
dotnet test Program.sln --no-build
