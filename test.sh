#!/usr/bin/env bash
# Installs what is missing, builds the solution (setup.sh) and runs the tests under Mono and Xvfb,
# with stubs/ on PATH.
set -euo pipefail
cd "$(dirname "$0")"
bash setup.sh

export PATH="$PWD/stubs:$PATH" MONO_IOMAP=all
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
status=0
xvfb-run -a mono "$runner" out/tests/Tests.dll -noshadow | tee out/tests/results.txt || status=$?
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' out/tests/results.txt |
  { read -r total errors failed skipped && echo "$((total - errors - failed - skipped)) passed, $((errors + failed)) failed, $skipped skipped"; }
exit "$status"
