#!/usr/bin/env bash
# Runs SensorConfig against the sensor stand-in: socat makes a pty pair whose program end
# is linked as /dev/ttyUSB0 (so SerialPort.GetPortNames lists it), stubs/SensorStub answers on
# the other end, and SensorConfig runs under Mono with stubs/ptyshim preloaded (under xvfb-run
# when there is no DISPLAY). All of them are stopped when SensorConfig exits.
# Usage: stubs/run-sensor.sh [stand-in options, e.g. --speed 9600 --address 5]
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
port="${SENSOR_PORT:-/dev/ttyUSB0}"
shim="$root/stubs/ptyshim/bin/ptyshim.so"
stub="$root/stubs/SensorStub/bin/Debug/net48/SensorStub.exe"
app="$root/SensorConfig/bin/Debug/net48/SensorConfig.exe"

mkdir -p "$(dirname "$shim")"
[ "$shim" -nt "$root/stubs/ptyshim/ptyshim.c" ] || gcc -shared -fPIC -O2 -o "$shim" "$root/stubs/ptyshim/ptyshim.c" -ldl
[ -f "$stub" ] || dotnet build "$root/stubs/SensorStub/SensorStub.csproj" >/dev/null
[ -f "$app" ] || dotnet build "$root/SensorConfig/SensorConfig.csproj" >/dev/null

work="$(mktemp -d)"
pids=()
cleanup() {
	for p in "${pids[@]}"; do kill "$p" 2>/dev/null || true; done
	wait 2>/dev/null || true
	rm -rf "$work"
}
trap cleanup EXIT INT TERM

socat "pty,rawer,link=$port" "pty,rawer,link=$work/sensor" &
pids+=($!)
for _ in $(seq 50); do [ -e "$port" ] && [ -e "$work/sensor" ] && break; sleep 0.1; done

mono "$stub" --port "$work/sensor" --line "$port" "$@" 2>"${SENSOR_LOG:-$work/stub.log}" &
pids+=($!)

export LD_PRELOAD="$shim${LD_PRELOAD:+:$LD_PRELOAD}"
if [ -n "${DISPLAY:-}" ]; then
	mono "$app"
else
	xvfb-run -a -s "-screen 0 1280x1024x24" mono "$app"
fi
