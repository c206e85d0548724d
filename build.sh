#!/usr/bin/env bash
# Builds every part into bin/ and, with "test", runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build Enterprise.sln -v q -nologo
if [ "${1:-}" = "test" ]; then
  dotnet test Enterprise.sln --no-build -nologo
fi
