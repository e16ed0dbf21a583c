#!/usr/bin/env bash
# Builds norletro.exe with the Windows stand-in and the tests, then runs all tests under Mono.
# Needs a display for the Windows Forms tests (DISPLAY, e.g. from Xvfb).
set -eu
cd "$(dirname "$0")/.."
dotnet build tests/GameFix.Tests.csproj -nologo -v q
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: *//')
MONO_IOMAP=all mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    bin/tests/GameFix.Tests.dll -noshadow -parallel none
