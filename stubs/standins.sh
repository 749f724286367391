#!/usr/bin/env bash
# Stand-ins for the game's servers (login endpoint, news page, patch server) and programs (Client.exe,
# clientsetup.exe), sourced by start.sh and tests/jobs.sh. The servers are one static site served by
# python3's http.server on 127.0.0.1 only:
#   <site>/login.json  what the login endpoint answers (open, patchUrl, message, serverName): edit it freely
#   <site>/news.html   the news page
#   <site>/patch/      the patch server, published by out/stubs/PatchSite.exe
# Needs OUT (the build's out/ folder).

# standin_site <site> <srcDir> [PatchSite options...]: publishes srcDir, writes login.json and news.html.
# Sets PUBKEY. The key pair stays in <site>.key, so a republish keeps the same key.
standin_site() {
  local site=$1 src=$2; shift 2
  mkdir -p "$site"
  PUBKEY=$(mono "$OUT/stubs/PatchSite.exe" "$src" "$site/patch" --key "$site.key" "$@" | sed -n 's/^pubkey: //p')
  [ -f "$site/news.html" ] || printf '<html><body><h3>Stand-in news</h3><p>[공지] 점검 안내: stand-in news page.</p></body></html>\n' > "$site/news.html"
}

# standin_login <site> <open:true|false> <message> [patchUrl]: the login endpoint's answer.
standin_login() {
  printf '{"open":%s,"patchUrl":"%s","message":"%s","serverName":"Stand-in Server"}\n' \
    "$2" "${4-http://127.0.0.1:$PORT/patch/}" "$3" > "$1/login.json"
}

# standin_serve <site>: serves the site on a free port of 127.0.0.1. Sets PORT and SERVER_PID.
standin_serve() {
  PORT=$(python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1",0)); print(s.getsockname()[1])')
  python3 -m http.server "$PORT" --bind 127.0.0.1 --directory "$1" >/dev/null 2>&1 &
  SERVER_PID=$!
  for _ in $(seq 50); do python3 -c "import socket; socket.create_connection(('127.0.0.1',$PORT),1)" 2>/dev/null && return 0; sleep 0.1; done
  echo "stand-in server did not start" >&2; return 1
}

# standin_game <dir> [setup:yes|no]: a game folder with the stand-in Client.exe (bin/x86, bin/x64) and
# clientsetup.exe, and setup.ini [Client] pointing at the stand-in site (PORT).
standin_game() {
  local g=$1 u="http://127.0.0.1:$PORT"
  mkdir -p "$g/bin/x86" "$g/bin/x64"
  cp "$OUT/stubs/GameClient.exe" "$g/bin/x86/Client.exe"
  cp "$OUT/stubs/GameClient.exe" "$g/bin/x64/Client.exe"
  cp "$OUT/stubs/GameClient.exe" "$g/clientsetup.exe"
  printf '[Client]\r\nLoginUrl=%s/login.json\r\nNewsUrl=%s/news.html\r\nNewAccountUrl=%s/account\r\nChangePasswordUrl=%s/password\r\n' \
    "$u" "$u" "$u" "$u" > "$g/setup.ini"
  if [ "${2:-yes}" = yes ]; then (cd "$g" && mono clientsetup.exe >/dev/null); fi
}
