#!/usr/bin/env bash
# Builds and starts the program under Mono (under Xvfb where there is no display).
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
export PATH="$PWD/stubs/bin:$PATH"
dotnet build Studio.csproj -nologo -v q
if [ -n "${DISPLAY:-}" ]; then
  exec mono bin/Debug/net48/Studio.exe "$@"
else
  exec xvfb-run -a -s "-screen 0 1280x800x24" mono bin/Debug/net48/Studio.exe "$@"
fi
