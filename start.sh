#!/usr/bin/env bash
# Starts 2ndboot under Mono with the stand-ins in stubs/, as the first-stage launcher would, and
# passes its arguments on. Build first with test.sh. The run's "Windows login" (TEMP,
# LOCALAPPDATA) lives in $RUN_DIR (default .run/); the update server stand-in serves stubs/server
# and the viewer's installer stand-in on 127.0.0.1:8765 while the program runs.
here=$(cd "$(dirname "$0")" && pwd)
run=${RUN_DIR:-$here/.run}
export TEMP=$run/temp LOCALAPPDATA=$run/localappdata MONO_IOMAP=all MONO_WINFORMS_XIM_STYLE=disabled
export LD_LIBRARY_PATH=$here/stubs${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH} LD_PRELOAD="libkernel32.so libpangolock.so"
mkdir -p "$TEMP/DRM1stboot" "$LOCALAPPDATA" "$run/server"
cp "$here"/stubs/server/latest.json "$run/server/"
cp "$here"/stubs/viewer/bin/Debug/net48/DocViewer.exe "$run/server/setup.exe"
python3 -m http.server 8765 --bind 127.0.0.1 --directory "$run/server" >"$run/server.log" 2>&1 &
server=$!
trap 'kill $server 2>/dev/null' EXIT
sleep 0.5
mono "$here/src/bin/Debug/net48/2ndboot.exe" "$@"
