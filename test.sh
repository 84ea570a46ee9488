#!/usr/bin/env bash
# Installs what is missing (Debian's Mono, Xvfb, OpenSSL, Node.js; the stand-in server's npm
# packages), builds the solution and runs the tests under Mono, with stubs/ on PATH.
set -euo pipefail
cd "$(dirname "$0")"

missing=()
command -v mono >/dev/null || missing+=(mono-complete)
command -v xvfb-run >/dev/null || missing+=(xvfb)
command -v xauth >/dev/null || missing+=(xauth)
command -v openssl >/dev/null || missing+=(openssl)
command -v node >/dev/null || missing+=(nodejs npm)
if [ ${#missing[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
fi
(cd stubs/websocket-server && npm ci --no-audit --no-fund --silent)

dotnet build ClientFramework.sln -nologo -v q -clp:ErrorsOnly

export PATH="$PWD/stubs:$PATH" MONO_IOMAP=all
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
status=0
xvfb-run -a mono "$runner" out/tests/Tests.dll -noshadow | tee out/tests/results.txt || status=$?
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' out/tests/results.txt |
  { read -r total errors failed skipped && echo "$((total - errors - failed - skipped)) passed, $((errors + failed)) failed, $skipped skipped"; }
exit "$status"
