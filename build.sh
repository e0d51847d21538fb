#!/usr/bin/env bash
# Builds Drive Switcher, the stand-in for Windows' drive services (stubs/) and the tests:
#   ./build.sh test            installs what is missing, builds, and runs the tests under Xvfb
#   ./build.sh start [options] starts the program under Mono with the stand-in
set -euo pipefail
cd "$(dirname "$0")"
export DOTNET_NOLOGO=1 DOTNET_CLI_TELEMETRY_OPTOUT=1

missing=()
command -v mono >/dev/null || missing+=(mono-complete)
command -v xvfb-run >/dev/null || missing+=(xvfb xauth)
command -v gcc >/dev/null || missing+=(gcc)
if [ ${#missing[@]} -gt 0 ]; then
    sudo=""; [ "$(id -u)" = 0 ] || sudo=sudo
    $sudo apt-get update -q
    DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y -q "${missing[@]}"
fi

mkdir -p stubs/bin
gcc -shared -fPIC -O2 -Wall -o stubs/bin/libmpr.so stubs/winapi.c
for lib in kernel32 netapi32 shell32; do cp stubs/bin/libmpr.so stubs/bin/lib$lib.so; done
export LD_LIBRARY_PATH="$PWD/stubs/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
# Mono maps kernel32.dll to its own process (/etc/mono/config), so the stand-in is preloaded there too.
preload="$PWD/stubs/bin/libkernel32.so"

case "${1:-}" in
    test)
        dotnet build -c Release -nologo -v q tests/DriveSwitcher.Tests/DriveSwitcher.Tests.csproj
        runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
        home="$(mktemp -d)"   # the run's own settings, registry and drive table
        status=0
        HOME="$home" LD_PRELOAD="$preload" xvfb-run -a mono "$runner" tests/DriveSwitcher.Tests/bin/Release/net48/DriveSwitcher.Tests.dll \
            -noappdomain -parallel none | tee "$home/out.txt" || status=$?
        sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$home/out.txt" |
            while read -r total errors failed skipped; do
                echo "tests: $((total - failed - skipped)) passed, $((failed + errors)) failed, $skipped skipped"
            done
        exit $status ;;
    start)
        shift
        dotnet build -c Release -nologo -v q src/DriveSwitcher.csproj
        LD_PRELOAD="$preload" exec mono src/bin/Release/net48/DriveSwitcher.exe "$@" ;;
    *)
        echo "usage: $0 test | start [--startup] [--release-drives]" >&2
        exit 2 ;;
esac
