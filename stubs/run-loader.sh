#!/bin/sh
# Runs the built loader under Mono with the Windows stand-ins of stubs/ in place, passing its arguments on.
stubs=$(cd "$(dirname "$0")" && pwd)
export LD_PRELOAD="$stubs/out/libole32.dll.so" LD_LIBRARY_PATH="$stubs/out${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export PATH="$stubs/cmd:$PATH" HOMEPATH="${HOMEPATH:-$HOME}"
exec mono "$stubs/../src/bin/Debug/net48/LauncherLoaderWinForms.exe" "$@"
