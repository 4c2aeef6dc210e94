#!/usr/bin/env bash
# The test command: starts the stand-in servers and, without a display, Xvfb; then runs the tests.
set -eu
cd "$(dirname "$0")/.."
source stubs/servers.sh
if [ -z "${DISPLAY:-}" ]; then
  export DISPLAY=:97
  Xvfb $DISPLAY -screen 0 1280x800x24 >/dev/null 2>&1 &
  stub_pids="$stub_pids $!"
  until xdpyinfo >/dev/null 2>&1; do sleep 0.2; done
fi
dotnet test tests/PriraRen.Tests "$@"
