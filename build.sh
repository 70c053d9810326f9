#!/bin/bash
# Builds both programs, the stand-ins under stubs/ and the tests.
set -e
cd "$(dirname "$0")"
mkdir -p stubs/bin
mcs -nologo -out:stubs/bin/ButterScrollSetup.exe stubs/ButterScrollSetup.cs
dotnet build -nologo -v q tests/ButterScroll.Tests/ButterScroll.Tests.csproj
