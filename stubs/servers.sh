#!/usr/bin/env bash
# Sourced by stubs/start.sh and tests/run.sh: starts the stand-in servers on this machine and
# exports the settings that point PriraRen at them. Their processes end with the calling shell.
top=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
state=${PRIRAREN_STUBS_DIR:-$(mktemp -d)}

# The upload server (stubs/ImageHost).
export IMAGEHOST_DIR="$state/imagehost"
export PRIRAREN_UPLOAD_URL=http://127.0.0.1:5080
dotnet build -v q -nologo "$top/stubs/ImageHost" >/dev/null
dotnet "$top/stubs/ImageHost/bin/Debug/net10.0/ImageHost.dll" --urls "$PRIRAREN_UPLOAD_URL" >"$state/imagehost.log" 2>&1 &
stub_pids="$!"
trap 'kill $stub_pids 2>/dev/null' EXIT

for _ in $(seq 50); do curl -s -o /dev/null "$PRIRAREN_UPLOAD_URL/screenshot/none" && break; sleep 0.2; done
