#!/usr/bin/env bash
# Builds every part into bin/ and, with "test", runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
# Stand-ins for the Windows programs the code runs by name (makecab.exe, expand.exe), found on PATH as in System32.
export PATH="$PWD/stubs/WindowsPrograms:$PATH"
dotnet build Enterprise.sln -v q -nologo
if [ "${1:-}" = "test" ]; then
  dotnet test Enterprise.sln --no-build -nologo
fi
