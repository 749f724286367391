#!/usr/bin/env bash
# One test per job of Login.exe, run as a user runs it, against the stand-ins in stubs/.
# Needs a built out/ (./build.sh) and a display (run under xvfb-run). Ends with "N passed, N failed".
set -u
cd "$(dirname "$0")/.."
OUT=$PWD/out
source stubs/standins.sh
export MONO_IOMAP=all
W=$(mktemp -d /tmp/login-jobs.XXXXXX)
PASS=0; FAIL=0
trap 'kill $SERVER_PID 2>/dev/null; rm -rf "$W"' EXIT

login() { mono "$OUT/Login.exe" "$@" >"$W/out.txt" 2>&1; RC=$?; }
# ok <name> <condition...>: one check, printing the output on failure.
ok() {
  local name=$1; shift
  if "$@"; then PASS=$((PASS+1)); echo "ok   $name"
  else FAIL=$((FAIL+1)); echo "FAIL $name (exit $RC)"; sed 's/^/     | /' "$W/out.txt" | tail -25; fi
}
has() { grep -qF -- "$1" "$W/out.txt"; }
same() { cmp -s "$1" "$2"; }

# --- the stand-in site: three files, published signed with a stand-in key ---
mkdir -p "$W/src/data/sub"
printf '1110' > "$W/src/version.dat"
printf 'hello patch\n' > "$W/src/data/a.txt"
head -c 70000 /dev/urandom > "$W/src/data/sub/b.bin"
standin_serve "$W/site"
standin_site "$W/site" "$W/src" --version 7
standin_login "$W/site" true "welcome"
P="http://127.0.0.1:$PORT/patch/"

# --- usage ---
login help;        ok "usage: help prints usage, exit 2" eval '[ $RC = 2 ] && has "selftest" && has "logincheck <loginUrl>"'
login frobnicate;  ok "usage: unknown word, exit 2" eval '[ $RC = 2 ] && has "patchinfo <patchUrl>"'
login logincheck;  ok "usage: missing argument, exit 2" eval '[ $RC = 2 ] && has "Launcher.Net"'

# --- logincheck ---
login logincheck "http://127.0.0.1:$PORT/login.json" 1109
ok "logincheck: open / patchUrl / message" eval '[ $RC = 0 ] && has "?" && has "open    : True" && has "patchUrl: $P" && has "message : welcome"'
login logincheck "http://127.0.0.1:1/login.json"
ok "logincheck: nothing listens, exit 1" eval '[ $RC = 1 ] && has "[FAIL]"'

# --- patchinfo ---
login patchinfo "$P" --pubkey "$PUBKEY"
ok "patchinfo: verified summary" eval '[ $RC = 0 ] && has "signature: OK" && has "version  : 7" && has "files    : 3"'
standin_site "$W/other" "$W/src" --version 7 >/dev/null; OTHERKEY=$PUBKEY
login patchinfo "$P" --pubkey "$OTHERKEY"
ok "patchinfo: signed with another key, refused" eval '[ $RC = 1 ] && ! has "signature: OK"'
login patchinfo "$P"
ok "patchinfo: built-in key refuses a stand-in signature" eval '[ $RC = 1 ]'

# --- update ---
G=$W/game1; mkdir -p "$G"; KEY=$(sed -n 2p "$W/site.key")
login update --folder "$G" --url "$P" --pubkey "$KEY"
ok "update: installs into an empty folder" eval '[ $RC = 0 ] && has "result           : Success" && same "$G/data/sub/b.bin" "$W/src/data/sub/b.bin" && same "$G/version.dat" "$W/src/version.dat"'
login update --folder "$G" --url "$P" --pubkey "$KEY"
ok "update: rerun downloads nothing" eval '[ $RC = 0 ] && has "downloaded       : 0 files" && has "unchanged        : 3 files"'
printf 'HELLO PATCH\n' > "$G/data/a.txt"
login update --folder "$G" --url "$P" --pubkey "$KEY" --check
ok "update: --check repairs a file changed in place" eval '[ $RC = 0 ] && has "downloaded       : 1 files" && same "$G/data/a.txt" "$W/src/data/a.txt"'
printf 'new text\n' > "$W/src/data/a.txt"; rm "$W/src/version.dat"
standin_site "$W/site" "$W/src" --version 8 >/dev/null
login update --folder "$G" --url "$P" --pubkey "$KEY" --dry-run
ok "update: --dry-run lists and changes nothing" eval '[ $RC = 0 ] && has "+ data/a.txt" && has "- version.dat" && grep -q "hello patch" "$G/data/a.txt" && [ -f "$G/version.dat" ]'
login update --folder "$G" --url "$P" --pubkey "$OTHERKEY"
ok "update: another key is refused, nothing changes" eval '[ $RC = 1 ] && has "result           : Failed" && grep -q "hello patch" "$G/data/a.txt"'
standin_site "$W/site/packsite" "$W/src" --version 8 --pack 30000 >/dev/null
G2=$W/game2; mkdir -p "$G2"
login update --folder "$G2" --url "http://127.0.0.1:$PORT/packsite/patch/" --pubkey "$PUBKEY"
ok "update: with a pack" eval '[ $RC = 0 ] && has "method           : 묶음 3개 조각" && has "files extracted 2" && same "$G2/data/sub/b.bin" "$W/src/data/sub/b.bin"'
printf '[Client]\r\nLoginUrl=http://127.0.0.1:%s/login.json\r\n' "$PORT" > "$G/setup.ini"
login update --folder "$G" --pubkey "$KEY"
ok "update: patch address from the login endpoint" eval '[ $RC = 0 ] && has "(Server)" && grep -q "new text" "$G/data/a.txt" && [ ! -f "$G/version.dat" ]'

# --- launch ---
G3=$W/game3; standin_game "$G3" no
login launch --folder "$G3" --dry-run
ok "launch: --dry-run, SetupRequired" eval '[ $RC = 0 ] && has "check        : SetupRequired" && has "clientsetup.exe" && has "(dry-run"'
login launch --folder "$G3" -- -arg
ok "launch: refused by its check, exit 3" eval '[ $RC = 3 ] && [ ! -f "$G3/client_run.txt" ]'
(cd "$G3" && mono clientsetup.exe >/dev/null)
login launch --folder "$G3" --dry-run /x86
ok "launch: --dry-run, Ready" eval '[ $RC = 0 ] && has "check        : Ready" && has "x86" && [ ! -f "$G3/client_run.txt" ]'
login launch --folder "$G3" /x86 -- -one two
ok "launch: starts the client" eval '[ $RC = 0 ] && has "started      : pid" && sleep 3 && grep -q "args: -one two" "$G3/client_run.txt" && grep -qx "cwd: $G3" "$G3/client_run.txt"'
rm -r "$G3/bin"
login launch --folder "$G3" --dry-run
ok "launch: --dry-run, ClientMissing" eval '[ $RC = 0 ] && has "check        : ClientMissing"'

# --- screenshot ---
for s in contacting patching ready closed unreachable failed; do
  login screenshot "$W/shot-$s.png" --state "$s"
  ok "screenshot: $s" eval '[ $RC = 0 ] && has "state=$s" && [ "$(head -c 8 "$W/shot-$s.png" | od -An -c | tr -d " ")" = "211PNG\r\n032\n" ]'
done
login screenshot "$W/x.png" --state nosuch
ok "screenshot: unknown state, exit 2" eval '[ $RC = 2 ] && [ ! -f "$W/x.png" ]'

# --- the launcher window ---
G4=$W/game4; standin_game "$G4" yes
login --folder "$G4" --exit-after 15 --shot "$W/win.png" --click run --dry-external --auto-answer ok extra1
ok "window: login, patch refused by the built-in key, news, run" eval '[ $RC = 0 ] && has "Stand-in Server" && has "news" && grep -qi "fail" "$W/out.txt" && has "Client.exe" && has "extra1" && [ -s "$W/win.png" ] && [ ! -f "$G4/client_run.txt" ]'
login --folder "$G4" --exit-after 12 --click settings,account,password,exit --click-gap 500 --dry-external --auto-answer ok
ok "window: settings, account, password, exit" eval 'has "clientsetup.exe" && has "click: account ignored (disabled)" && has "click: password ignored (disabled)" && has "window closed"'

echo "$PASS passed, $FAIL failed"
[ "$FAIL" = 0 ]
