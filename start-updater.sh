#!/bin/bash
# Starts the updater as ButterScroll would: the setup stand-in is served on 127.0.0.1 and the updater
# is pointed at ButterScroll's build output. Runs in a temp HOME, on its own X display when none is set.
set -e
cd "$(dirname "$0")"
bash build.sh >/dev/null
source stubs/session.sh
(cd stubs/bin && exec python3 -m http.server "$PORT" --bind 127.0.0.1) >/dev/null 2>&1 &
cleanup+=($!)
sleep 1
mono ButterScrollUpdater/bin/Debug/net48/ButterScrollUpdater.exe \
    --installDir="$PWD/ButterScroll/bin/Debug/net48" \
    --setupUrl="http://127.0.0.1:$PORT/ButterScrollSetup.exe" --sha256="$(sha256sum stubs/bin/ButterScrollSetup.exe | cut -d' ' -f1)" \
    --version=1.4.5 "--title=ButterScroll Updater"
# The first start only relaunches itself from temp; wait for that copy to close.
sleep 2
while pgrep -f SelfCopy/ButterScrollUpdater.exe >/dev/null; do sleep 1; done
