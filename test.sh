#!/bin/bash
# Builds everything and runs all tests under Xvfb, with HOME, XDG_DATA_HOME and TMPDIR in a temp folder.
set -e
cd "$(dirname "$0")"
bash build.sh
sandbox=$(mktemp -d)
trap 'rm -rf "$sandbox"' EXIT
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
set +e
HOME=$sandbox XDG_DATA_HOME=$sandbox/data TMPDIR=$sandbox MONO_IOMAP=all LD_LIBRARY_PATH=$PWD/stubs/bin \
    xvfb-run -a -s "-screen 0 1280x1024x24" mono "$runner" tests/ButterScroll.Tests/bin/Debug/net48/ButterScroll.Tests.dll \
    -parallel none -noshadow > "$sandbox/out.txt" 2>&1
rc=$?
# An engine stand-in that a test left running would hold the output open.
pkill -f "$PWD/tests/ButterScroll.Tests/bin/Debug/net48/ButterScrollEngine.exe"
cat "$sandbox/out.txt"
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$sandbox/out.txt" |
    while read -r total errors failed skipped; do echo "$((total - errors - failed - skipped)) passed, $((errors + failed)) failed, $skipped skipped"; done
exit $rc
