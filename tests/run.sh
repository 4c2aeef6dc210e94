#!/usr/bin/env bash
# The test command: starts the stand-in servers and an X display of its own (Xvfb, the size of the
# headless platform's screen, for the key events and the screen capture); then runs the tests.
set -eu
cd "$(dirname "$0")/.."
source stubs/servers.sh
Xvfb -displayfd 3 -screen 0 1920x1280x24 3>"$state/display" >/dev/null 2>&1 &
stub_pids="$stub_pids $!"
until [ -s "$state/display" ]; do sleep 0.2; done
export DISPLAY=:$(cat "$state/display")
dotnet test tests/PriraRen.Tests "$@"
