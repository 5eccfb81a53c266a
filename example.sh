#!/usr/bin/env bash
# Runs the example against the device stand-in on the current display:
#   ./example.sh rtu|ascii|bcc|crc BAUD None|Even|Odd
set -e
root=$(cd "$(dirname "$0")" && pwd)
gcc -shared -fPIC -o "$root/stubs/serialline.so" "$root/stubs/serialline.c" -ldl
dotnet build "$root/examples" -v quiet -nologo
export SERIAL_LINE_DIR=$(mktemp -d)
cd "$SERIAL_LINE_DIR"
python3 "$root/stubs/device.py" "$1" "$2" "$3" 3 &
trap 'kill $!; rm -rf "$SERIAL_LINE_DIR"' EXIT
until [ -L COM3 ]; do sleep 0.1; done
case "$1" in rtu|ascii) search=mbx ;; *) search=dhx ;; esac
LD_PRELOAD="$root/stubs/serialline.so" mono "$root/examples/bin/Debug/net48/Example.exe" $search 3
