#!/bin/bash
# Builds the solution and runs all tests under Mono and Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build Pulling.sln -c Release
stubs/SerialDevice/build.sh
xvfb-run -a mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe tests/bin/Release/net48/Tests.dll -parallel none -noshadow
