#!/usr/bin/env bash
# Installs what is missing (Debian's Mono, Xvfb, OpenSSL, Node.js; the stand-in server's npm
# packages) and builds the solution into out/.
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
