#!/usr/bin/env bash
# A stand-in for serial cables: two virtual lines made by socat, /dev/ttyUSB90 <-> /dev/ttyUSB91
# (the project on 90, the meter stand-in on 91) and /dev/ttyUSB92 <-> /dev/ttyUSB93 (a YModem
# receiver on 93), and the shim that lets Mono's SerialPort open them. Needs root, gcc and socat.
# Run the program that opens a line with LD_PRELOAD=<this folder>/libptyshim.so.
set -e
here=$(cd "$(dirname "$0")" && pwd)
gcc -shared -fPIC -O2 -o "$here/libptyshim.so" "$here/ptyshim.c" -ldl
for pair in "90 91" "92 93"; do
  set -- $pair
  if [ ! -e /dev/ttyUSB$1 ]; then
    setsid socat pty,link=/dev/ttyUSB$1,raw,echo=0 pty,link=/dev/ttyUSB$2,raw,echo=0 >/dev/null 2>&1 < /dev/null &
  fi
done
for i in $(seq 50); do [ -e /dev/ttyUSB91 ] && [ -e /dev/ttyUSB93 ] && exit 0; sleep 0.1; done
echo "socat did not make the virtual lines" >&2; exit 1
