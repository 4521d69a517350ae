#!/usr/bin/env bash
# Starts MixShot as a user starts it: on $DISPLAY, or, when there is none, on a new Xvfb display with
# trayer as the system tray; the user32 stand-in on LD_LIBRARY_PATH and stubs/ on PATH.
set -u
cd "$(dirname "$0")"
root=$(pwd)
[ -f bin/Debug/net48/MixShot.exe ] && [ -f stubs/user32/libuser32.so ] || {
    dotnet build -nologo -v q MixShot.csproj && make -s -C stubs/user32; } || exit 1
if [ -z "${DISPLAY:-}" ]; then
    export DISPLAY=:${MIXSHOT_DISPLAY:-77}
    Xvfb "$DISPLAY" -screen 0 1280x800x24 -nolisten tcp >/dev/null 2>&1 &
    sleep 1
    trayer --edge bottom --align right --widthtype request --height 32 >/dev/null 2>&1 &
    sleep 1
    echo "MixShot runs on $DISPLAY"
fi
# The autostart key that every Windows profile has, for "Start with Windows"; Mono's registry starts empty.
mkdir -p "$HOME/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/run"
export LD_LIBRARY_PATH="$root/stubs/user32${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" PATH="$root/stubs:$PATH" MONO_IOMAP=all
exec mono bin/Debug/net48/MixShot.exe "$@"
