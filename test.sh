#!/usr/bin/env bash
# Builds everything and runs all the tests under Xvfb: Login's own selftest, then one test per job
# (tests/jobs.sh) against the stand-ins. Exits non-zero on any failure.
set -u
cd "$(dirname "$0")"
./build.sh || exit 1
export MONO_IOMAP=all
rc=0
(cd out && xvfb-run -a -s "-screen 0 1280x1024x24 -noreset" mono Login.exe selftest) || rc=1
xvfb-run -a -s "-screen 0 1280x1024x24 -noreset" bash tests/jobs.sh || rc=1
exit $rc
