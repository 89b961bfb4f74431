#!/usr/bin/env bash
# Builds the program, the stand-ins in stubs/ and the tests, and runs the tests under Mono with
# the stand-ins, in a fresh "Windows login" (TEMP, LOCALAPPDATA, credential store) in Japan's
# time zone, so that local and UTC times differ. WinForms needs an X display: set DISPLAY
# (.ci/run starts Xvfb).
set -e
here=$(cd "$(dirname "$0")" && pwd)
make -s -C "$here/stubs"
dotnet build -nologo -v q "$here/stubs/viewer/viewer.csproj"
dotnet build -nologo -v q "$here/tests/2ndboot.Tests.csproj"
run=$(mktemp -d)
export TZ=Asia/Tokyo TEMP=$run/temp LOCALAPPDATA=$run/localappdata XDG_DATA_HOME=$run/data MONO_IOMAP=all MONO_WINFORMS_XIM_STYLE=disabled
export LD_LIBRARY_PATH=$here/stubs${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH} LD_PRELOAD="libkernel32.so libpangolock.so"
mkdir -p "$TEMP/DRM1stboot" "$LOCALAPPDATA"
# no terminal and no input: the credential prompt stand-in then reads only what a test gives it
setsid -w dotnet test --no-build "$here/tests/2ndboot.Tests.csproj" "$@" </dev/null
