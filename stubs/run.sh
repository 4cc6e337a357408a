#!/usr/bin/env bash
# Starts NorriMex Mapper here: the stand-in server (stubs/standin_server.py) on a free loopback
# port with its settings written next to the program (its state kept in $NORRIMEX_STANDIN_STATE,
# default ~/.norrimex-standin.json), the browser stand-in (stubs/xdg-open) on
# PATH, and the program under Mono (under xvfb-run when no DISPLAY is set). Arguments go to the program.
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
bin="$root/src/bin/Debug/net48"
[ -f "$bin/BravoMex.exe" ] || dotnet build "$root/src/BravoMex.csproj" -v q -nologo >&2
log="$(mktemp)"
python3 "$root/stubs/standin_server.py" --write-settings "$bin" --state "${NORRIMEX_STANDIN_STATE:-$HOME/.norrimex-standin.json}" >"$log" &
server=$!
trap 'kill $server 2>/dev/null || true; rm -f "$log"' EXIT
until grep -q READY "$log"; do sleep 0.1; done
port="$(awk '/READY/{print $2}' "$log")"
export NORRIMEX_TILE_URL="http://127.0.0.1:$port/tiles/{z}/{x}/{y}.jpg"
export NORRIMEX_ELEVATION_URL="http://127.0.0.1:$port/v1/srtm90m"
export NORRIMEX_HIGGSFIELD_URL="http://127.0.0.1:$port"
export PATH="$root/stubs:$PATH"
echo "stand-in server on 127.0.0.1:$port" >&2
if [ -n "${DISPLAY:-}" ]; then mono "$bin/BravoMex.exe" "$@"; else xvfb-run -a mono "$bin/BravoMex.exe" "$@"; fi
