#!/usr/bin/env bash
# The start command: starts the stand-in servers (stubs/servers.sh), then PriraRen pointed at them
# on the current DISPLAY. Arguments go to PriraRen, e.g. a sign-in link. The servers stop with it.
set -eu
cd "$(dirname "$0")/.."
source stubs/servers.sh
dotnet build -v q -nologo src >/dev/null
dotnet src/bin/Debug/net10.0/PriraRen.dll "$@"
