#!/usr/bin/env bash
# Builds the loader, starts the stand-ins of stubs/ and runs the loader under Mono, passing its arguments on.
set -e
cd "$(dirname "$0")"
. stubs/setup.sh
mkdir -p "${XDG_DESKTOP_DIR:-$HOME/Desktop}"
if [ -z "$DISPLAY" ]; then
    exec xvfb-run -a -s '-screen 0 1280x1024x24' stubs/run-loader.sh "$@"
fi
exec stubs/run-loader.sh "$@"
