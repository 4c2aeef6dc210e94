#!/usr/bin/env bash
# Sourced by stubs/start.sh and tests/run.sh: starts the stand-in servers on this machine and
# exports the settings that point PriraRen at them. Their processes end with the calling shell.
top=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
state=$(mktemp -d)

# The upload server (stubs/ImageHost), keeping what it receives in $IMAGEHOST_DIR.
export IMAGEHOST_DIR="$state/imagehost" PRIRAREN_UPLOAD_URL=http://127.0.0.1:5080
dotnet build -v q -nologo "$top/stubs/ImageHost" >/dev/null
dotnet "$top/stubs/ImageHost/bin/Debug/net10.0/ImageHost.dll" --urls "$PRIRAREN_UPLOAD_URL" >"$state/imagehost.log" 2>&1 &
stub_pids=$!
trap 'kill $stub_pids 2>/dev/null' EXIT
until curl -s -o /dev/null "$PRIRAREN_UPLOAD_URL/"; do kill -0 $stub_pids; sleep 0.2; done

# S3 and R2 (stubs/S3), with the bucket priraren-test.
export AWS_ENDPOINT_URL_S3=https://127.0.0.1:5443 PRIRAREN_R2_ENDPOINT=https://127.0.0.1:5443
stub_pids="$stub_pids $(bash "$top/stubs/S3/start.sh")"
curl -s -o /dev/null -X PUT "$AWS_ENDPOINT_URL_S3/priraren-test"
