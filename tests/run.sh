#!/usr/bin/env bash
# Builds MixShot.exe and the user32 stand-in, then runs both in-app suites headless under Xvfb:
# SelfTest (--selftest, a real TrayApp) and SelfTestFeedback (--unittest). Prints both logs and a
# last line "N passed, N failed"; exits non-zero on any failure other than the known host limits.
set -u
cd "$(dirname "$0")/.."
root=$(pwd)
dotnet build -nologo -v q MixShot.csproj || exit 1
make -s -C stubs/user32 || exit 1

work=$(mktemp -d)
mkdir -p "$work/home/.config/MixShot"
# The autostart key that every Windows profile has; Mono's registry starts empty.
mkdir -p "$work/home/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/run"
printf 'UpdateCheck=0\nWelcome=1\n' > "$work/home/.config/MixShot/settings.ini"
display=99
while [ -e "/tmp/.X11-unix/X$display" ] || [ -e "/tmp/.X$display-lock" ]; do display=$((display + 1)); done
Xvfb ":$display" -screen 0 1280x800x24 -nolisten tcp >/dev/null 2>&1 &
xvfb=$!
trap 'kill $xvfb 2>/dev/null; rm -rf "$work"' EXIT
for i in $(seq 50); do [ -e "/tmp/.X11-unix/X$display" ] && break; sleep 0.1; done

run() {
    env DISPLAY=":$display" HOME="$work/home" MIXSHOT_NOUI=1 MIXSHOT_REPORTS_DIR="$work/reports" \
        LD_LIBRARY_PATH="$root/stubs/user32" PATH="$root/stubs:$PATH" MONO_IOMAP=all \
        timeout 600 mono bin/Debug/net48/MixShot.exe "$@" >>"$work/mono.log" 2>&1
}
run --selftest "$work/ui"
run --unittest "$work/unit"

# Checks that cannot pass under Mono on Linux, whatever the project does, each with its reason
# (matched at the start of the check's line, before its detail).
limit() {
    case "$1" in
        "Clipboard holds image of selection size"*) echo "Mono 6.8's clipboard never returns an image" ;;
        "Unwritable store returns null without throwing"*) echo "'|' and '\\' are legal in Linux file names" ;;
        "Windows culture ru-KZ"*) echo "Mono 6.8 has no ru-KZ culture" ;;
    esac
}
passed=0; failed=0
for log in "$work/ui/selftest.log" "$work/unit/unittest.log"; do
    echo "== $log"
    if [ ! -s "$log" ]; then echo "FAIL no log written"; failed=$((failed + 1)); continue; fi
    while IFS= read -r line; do
        line=${line#$'\xef\xbb\xbf'}
        case "$line" in
            PASS*) passed=$((passed + 1)); echo "$line" ;;
            FAIL*)
                reason=$(limit "$(printf '%s' "${line#FAIL}" | sed 's/^ *//')")
                if [ -n "$reason" ]; then
                    echo "KNOWN HOST LIMIT ($reason): $line"
                else
                    failed=$((failed + 1)); echo "$line"
                fi ;;
            EXCEPTION*) failed=$((failed + 1)); echo "$line" ;;
            *) echo "$line" ;;
        esac
    done < "$log"
done
if [ "$failed" -gt 0 ]; then echo "== mono output"; tail -n 40 "$work/mono.log"; fi
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
