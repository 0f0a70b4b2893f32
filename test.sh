#!/usr/bin/env bash
# Builds the loader and the stand-ins of stubs/, starts the update server stand-in and runs the tests under Xvfb;
# stops the server when it started it.
set -e
cd "$(dirname "$0")"
. stubs/setup.sh
trap '[ -z "$server_pid" ] || kill "$server_pid"' EXIT
xvfb-run -a -s '-screen 0 1280x1024x24' dotnet test tests -nologo
