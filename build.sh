#!/usr/bin/env bash
# Builds every part into bin/ and, with "test", runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
# Stand-ins for the Windows programs the code runs by name (makecab.exe, expand.exe), found on PATH as in System32.
export PATH="$PWD/stubs/WindowsPrograms:$PATH"
# Stand-in for the Windows logon calls (advapi32/kernel32), beside the assemblies that call them.
mkdir -p bin
gcc -shared -fPIC -o bin/libadvapi32.so stubs/advapi32/advapi32.c
cp bin/libadvapi32.so bin/libkernel32.so
dotnet build Enterprise.sln -v q -nologo
if [ "${1:-}" = "test" ]; then
  # WinForms tests need a display: without one, run them under Xvfb.
  x=""; if [ -z "${DISPLAY:-}" ] && command -v xvfb-run >/dev/null; then x="xvfb-run -a"; fi
  $x dotnet test Enterprise.sln --no-build -nologo
fi
