#!/usr/bin/env bash
# Starts the launcher window against the stand-ins: builds, publishes a few files as the patch site,
# serves the stand-in site on 127.0.0.1, lays a game folder in play/game and starts
# `Login.exe --folder play/game [args...]` under Mono. The server stops when the window closes.
# Without a display it runs under xvfb-run. Arguments go to Login.exe (test options, client args).
set -euo pipefail
cd "$(dirname "$0")"
./build.sh
OUT=$PWD/out; P=$PWD/play
source stubs/standins.sh
rm -rf "$P"; mkdir -p "$P/files/data"
printf '1110' > "$P/files/version.dat"
printf 'stand-in game data\n' > "$P/files/data/readme.txt"
standin_serve "$P/site"
trap 'kill $SERVER_PID 2>/dev/null' EXIT
standin_site "$P/site" "$P/files"
standin_login "$P/site" true "Stand-in login endpoint on 127.0.0.1:$PORT"
standin_game "$P/game" yes
echo "stand-in site: http://127.0.0.1:$PORT/ (edit $P/site/login.json), patch key: $PUBKEY"
run=(env MONO_IOMAP=all mono "$OUT/Login.exe" --folder "$P/game" "$@")
if [ -n "${DISPLAY:-}" ]; then "${run[@]}"; else xvfb-run -a -s "-screen 0 1280x1024x24 -noreset" "${run[@]}"; fi
