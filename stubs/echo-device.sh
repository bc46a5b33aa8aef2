#!/usr/bin/env bash
# Stand-in for the device on the far end: it echoes every byte back, over TCP on 127.0.0.1 and over a
# serial pseudo-terminal, both made by socat (Debian's package). Ctrl-C ends it.
# usage: stubs/echo-device.sh [PORT] [TTY]   (defaults: 5000 and /tmp/echo-device-tty)
set -euo pipefail
port=${1:-5000}
tty=${2:-/tmp/echo-device-tty}
trap 'kill $(jobs -p) 2>/dev/null' EXIT
socat TCP-LISTEN:"$port",bind=127.0.0.1,reuseaddr,fork EXEC:cat &
# socat ends when the port's user closes it, so the pseudo-terminal is made again for the next one.
while true; do socat PTY,link="$tty",raw,echo=0 EXEC:cat; done &
echo "echoing on 127.0.0.1:$port and $tty"
wait
