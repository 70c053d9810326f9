#!/bin/bash
# Builds and starts ButterScroll with its stand-ins: user32 (libuser32.so), the scroll engine beside
# ButterScroll.exe, the licence server and the update server (stubs/bin with btversion.txt) on
# 127.0.0.1. Runs in a temp HOME, on its own X display when none is set.
set -e
cd "$(dirname "$0")"
bash build.sh >/dev/null
source stubs/session.sh
echo 1.4.5 > stubs/bin/btversion.txt
(cd stubs/bin && exec python3 -m http.server "$PORT" --bind 127.0.0.1) >/dev/null 2>&1 &
cleanup+=($!)
python3 stubs/license_server.py $((PORT + 1)) &
cleanup+=($!)
export BUTTERSCROLL_VERSION_URL=http://127.0.0.1:$PORT/btversion.txt
export BUTTERSCROLL_LICENSE_URL=http://127.0.0.1:$((PORT + 1))/validate
mono ButterScroll/bin/Debug/net48/ButterScroll.exe "$@"
