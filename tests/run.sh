#!/bin/sh
# Builds the program and its tests, starts the stand-ins (stubs/start.sh) beside the built exe, and
# runs the xunit tests under mono in a virtual X display. The data folder
# (%LOCALAPPDATA%\DorroLixBridge) lives in a fresh temporary XDG_DATA_HOME for the run.
# Usage: sh tests/run.sh   (xunit's XML results go to build/tests/results.xml)
set -eu
ROOT=$(cd "$(dirname "$0")/.." && pwd)
OUT="$ROOT/build/tests"
dotnet build "$ROOT/tests/DorroLix.Tests.csproj" -c Release -o "$OUT" -nologo -v q
RUNNER="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
sh "$ROOT/stubs/start.sh" "$OUT"
trap 'sh "$ROOT/stubs/stop.sh"' EXIT
. "$ROOT/stubs/.run/env"
XDG_DATA_HOME=$(mktemp -d)
export XDG_DATA_HOME
cd "$OUT"
xvfb-run -a mono "$RUNNER" DorroLix.Tests.dll -parallel none -noshadow -xml "$OUT/results.xml"
