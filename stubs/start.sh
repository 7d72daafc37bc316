#!/usr/bin/env bash
# Starts Ralrivo on a machine without the outside programs it works with: builds the program with
# the sign-in and memory-card stand-ins compiled in (-p:RalrivoStandIns=true), starts the Ralrivo
# service stand-in on 127.0.0.1 and runs the program pointed at it and at the Lightroom and
# HootHoot stand-ins through its settings. Folders named in RALRIVO_STANDIN_CARDS (default
# ~/RalrivoCard) are reported as memory cards. Arguments are passed on to the program.
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
port="${RALRIVO_STANDIN_PORT:-5080}"
out="$root/stubs/bin"

for stub in RalrivoService Lightroom HootHoot; do
  dotnet build "$root/stubs/$stub" -nologo -v q -o "$out/$stub"
done
dotnet build "$root/001_Ralrivo" -nologo -v q -p:RalrivoStandIns=true -o "$out/Ralrivo"

"$out/RalrivoService/RalrivoService" --urls "http://127.0.0.1:$port" &
service=$!
trap 'kill "$service" 2>/dev/null || true' EXIT

export RALRIVO_SERVICE_URL="http://127.0.0.1:$port/"
export RALRIVO_LIGHTROOM_PATH="$out/Lightroom/Lightroom"
export RALRIVO_HOOTHOOT_PATH="$out/HootHoot/HootHoot"
export RALRIVO_STANDIN_CARDS="${RALRIVO_STANDIN_CARDS:-$HOME/RalrivoCard}"
"$out/Ralrivo/Ralrivo" "$@"
