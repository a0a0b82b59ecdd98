#!/usr/bin/env bash
# Builds the program and the tests, then runs the tests under Mono (under Xvfb where there is no display).
# Ends with the line "N passed, N failed".
set -uo pipefail
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
export SDL_AUDIODRIVER="${SDL_AUDIODRIVER:-dummy}"
export PATH="$PWD/stubs/bin:$PATH"
dotnet build tests/Tests.csproj -nologo -v q || exit 1
runner="$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
result="tests/bin/TestResult.xml"
rm -f "$result"
if [ -n "${DISPLAY:-}" ]; then
  mono "$runner" tests/bin/Debug/net48/Tests.dll -noappdomain -xml "$result" "$@"
else
  xvfb-run -a -s "-screen 0 1280x800x24" mono "$runner" tests/bin/Debug/net48/Tests.dll -noappdomain -xml "$result" "$@"
fi
code=$?
python3 - "$result" <<'PY'
import sys, xml.etree.ElementTree as ET
try:
    a = ET.parse(sys.argv[1]).getroot().find("assembly")
    print("%s passed, %s failed" % (a.get("passed"), int(a.get("failed")) + int(a.get("errors", 0))))
except Exception as e:
    print("0 passed, 1 failed")
PY
exit $code
