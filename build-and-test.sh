#!/bin/bash
# Builds the solution and runs all tests under Mono and Xvfb, one test area (tests/<Area>) per process,
# so that the windows of one area don't share a process with another's.
set -uo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build Pulling.sln -c Release || exit 1
stubs/SerialDevice/build.sh || exit 1
status=0
for area in $(cd tests && ls -d */ | tr -d / | grep -v -E '^(bin|obj)$'); do
  echo "== Tests.$area"
  # LD_PRELOAD: the serial device stand-in's ioctl library, for the tests that open its pseudo-terminal ports in-process.
  xvfb-run -a env LD_PRELOAD="$PWD/stubs/SerialDevice/libptyioctl.so" mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe \
    tests/bin/Release/net48/Tests.dll -namespace "Tests.$area" -parallel none -noshadow || status=1
done
exit $status
