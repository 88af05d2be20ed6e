#!/usr/bin/env bash
# Starts the plug-in here the way SimHub would, with what it talks to:
#   stubs/start.sh [FRAMES] [ACTION ...]
# mosquitto on 127.0.0.1:1883 unless one answers there (the real broker), the lap-time service
# stand-in on 127.0.0.1:5080 in the background, then the SimHub stand-in host with FRAMES (the
# sample drive by default) and the actions; it stops what it started. Build first:
# dotnet build NordaDex.slnx
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
frames=${1:-$root/stubs/SimHubHost/sample-frames.ndjson}
[ $# -gt 0 ] && shift
api_port=5080
work=$(mktemp -d)
pids=()
stop() {
    if [ ${#pids[@]} -gt 0 ]; then
        kill "${pids[@]}" 2>/dev/null || true
        wait "${pids[@]}" 2>/dev/null || true
    fi
    rm -rf "$work"
}
trap stop EXIT

answers() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
wait_for() {
    for _ in $(seq 50); do answers "$1" && return 0; sleep 0.1; done
    echo "nothing answers on 127.0.0.1:$1" >&2
    return 1
}

if ! answers 1883; then
    printf 'listener 1883 127.0.0.1\nallow_anonymous true\npersistence false\n' > "$work/mosquitto.conf"
    mosquitto=$(command -v mosquitto || echo /usr/sbin/mosquitto)
    "$mosquitto" -c "$work/mosquitto.conf" 2>"$work/mosquitto.log" &
    pids+=($!)
    wait_for 1883
fi

mono "$root/stubs/NordaDexApi/bin/Debug/net48/NordaDexApi.exe" "$api_port" &
pids+=($!)
wait_for "$api_port"

NORDADEX_API_URL="http://127.0.0.1:$api_port" mono "$root/stubs/SimHubHost/bin/Debug/net48/SimHubHost.exe" "$frames" "$@"
