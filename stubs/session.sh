# Sourced by the start scripts: a temp HOME and data folder, the user32 and shell (explorer.exe)
# stand-ins, an X display (Xvfb when none is set), and the port of the stand-in server on 127.0.0.1.
export HOME=${SANDBOX:-$(mktemp -d)} XDG_DATA_HOME=${SANDBOX:-$HOME}/data TMPDIR=${SANDBOX:-$HOME} MONO_IOMAP=all
export LD_LIBRARY_PATH=$PWD/stubs/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH} PATH=$PWD/stubs:$PATH
PORT=${PORT:-8765}
cleanup=()
trap 'kill "${cleanup[@]}" 2>/dev/null' EXIT
if [ -z "$DISPLAY" ]; then
    export DISPLAY=:$((90 + RANDOM % 100))
    Xvfb "$DISPLAY" -screen 0 1280x1024x24 >/dev/null 2>&1 &
    cleanup+=($!)
    sleep 1
fi
echo "HOME=$HOME DISPLAY=$DISPLAY"
