#!/usr/bin/env bash
# ./build.sh test — build everything and run every test under mono (xunit.runner.console 2.9.3).
# ./build.sh run  — build and start TrimBoard under mono with the stand-ins from stubs/.
set -euo pipefail
cd "$(dirname "$0")"

APP=src/MyTaskTracker/bin/Debug/net48
TESTS=tests/TrimBoard.Tests/bin/Debug/net48
PIDS=()
trap 'for p in "${PIDS[@]}"; do kill "$p" 2>/dev/null || true; done' EXIT

build() {
    dotnet build tests/TrimBoard.Tests/TrimBoard.Tests.csproj -nologo -v q
    for d in "$APP" "$TESTS"; do gcc -shared -fPIC -o "$d/libuser32.so" stubs/user32.c; done
}

free_port() {
    python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])'
}

# Starts a stand-in on a free local port, waits until it accepts connections and exports its
# address in the variable that the code reads.
start_stub() {
    local port
    port=$(free_port)
    python3 "stubs/$1" --port "$port" >/dev/null &
    PIDS+=($!)
    for _ in $(seq 100); do
        (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break
        sleep 0.1
    done
    export "$2=http://127.0.0.1:$port"
}

with_display() {
    if [ -n "${DISPLAY:-}" ]; then "$@"; else xvfb-run -a -s "-screen 0 1280x800x24" "$@"; fi
}

stubs() {
    start_stub license_server.py OBVEMEX_LICENSE_API
    start_stub board_server.py TRIMBOARD_BOARD_API
}

case "${1:-}" in
    test)
        build
        stubs
        runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
        with_display mono "$runner" "$TESTS/TrimBoard.Tests.dll" -noshadow -parallel none
        ;;
    run)
        build
        stubs
        (cd "$APP" && with_display mono TrimBoard.exe)
        ;;
    *)
        echo "usage: ./build.sh test | run" >&2
        exit 2
        ;;
esac
