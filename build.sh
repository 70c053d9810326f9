#!/bin/bash
# Builds both programs, the stand-ins under stubs/ and the tests.
set -e
cd "$(dirname "$0")"
mkdir -p stubs/bin
mcs -nologo -out:stubs/bin/ButterScrollSetup.exe stubs/ButterScrollSetup.cs
gcc -O2 -Wall -o stubs/bin/ButterScrollEngine.exe stubs/ButterScrollEngine.c
gcc -O2 -Wall -shared -fPIC -o stubs/bin/libuser32.so stubs/user32.c
dotnet build -nologo -v q tests/ButterScroll.Tests/ButterScroll.Tests.csproj
# The engine sits beside ButterScroll.exe, wherever it runs.
for dir in ButterScroll/bin/Debug/net48 tests/ButterScroll.Tests/bin/Debug/net48; do
    cp --remove-destination stubs/bin/ButterScrollEngine.exe "$dir/"
done
