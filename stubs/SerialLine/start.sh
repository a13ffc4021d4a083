#!/usr/bin/env bash
# A stand-in for a serial cable: a virtual line made by socat, /dev/ttyUSB90 <-> /dev/ttyUSB91
# (the project on 90, the meter stand-in on 91), and the shim that lets Mono's SerialPort open it.
# Needs root, gcc and socat. Run the program that opens a line with
# LD_PRELOAD=<this folder>/libptyshim.so.
set -e
here=$(cd "$(dirname "$0")" && pwd)
gcc -shared -fPIC -O2 -o "$here/libptyshim.so" "$here/ptyshim.c" -ldl
if [ ! -e /dev/ttyUSB90 ]; then
  setsid socat pty,link=/dev/ttyUSB90,raw,echo=0 pty,link=/dev/ttyUSB91,raw,echo=0 >/dev/null 2>&1 < /dev/null &
fi
for i in $(seq 50); do [ -e /dev/ttyUSB91 ] && exit 0; sleep 0.1; done
echo "socat did not make the virtual line" >&2; exit 1
