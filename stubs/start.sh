#!/usr/bin/env bash
# The start command: builds GarroVex into game/, serves WEB_ROOT (default: this repository, so /patch/ is patch/)
# with the patch server stand-in, and runs the launcher in game/. Usage: stubs/start.sh [WEB_ROOT]
set -eu
root=$(realpath "${1:-$(dirname "$0")/..}")
cd "$(dirname "$0")/.."
port=${PORT:-8642}
dotnet build src -o game -v q -nologo
dotnet build stubs/Client -o game -v q -nologo
python3 stubs/patch_server.py "$root" "$port" &
srv=$!
trap 'kill $srv' EXIT
sleep 1
cd game
x=; [ -n "${DISPLAY:-}" ] || x="xvfb-run -a"
MONO_IOMAP=all http_proxy=http://127.0.0.1:$port $x mono GarroVex.exe
