#!/bin/sh
# Stand-in for a serial device (a force meter, inclinometer, ... on a serial port).
# Makes a pseudo-terminal under the port name PORT (e.g. /dev/ttyUSB90, which Mono's
# SerialPort.GetPortNames lists) and writes to it the bytes of FILE, or of stdin ("-", the
# default) as they come; what the program writes to the port comes out on stdout.
# Bytes written before a program opens the port wait in the port until it does. The device goes
# away when the input has ended and SERIAL_DEVICE_HOLD seconds (default 1) have passed, or when
# this script is stopped; a program may open and close the port any number of times before.
# The program opening PORT needs LD_PRELOAD=<this folder>/libptyioctl.so (made by build.sh),
# e.g. LD_PRELOAD=stubs/SerialDevice/libptyioctl.so mono Zennorio.SerialRecorder.exe record --port /dev/ttyUSB90 ...
# Usage: serial-device.sh PORT [FILE|-]
set -e
if [ -z "$1" ]; then
    echo "usage: $0 PORT [FILE|-]" >&2
    exit 2
fi
port="$1"
if [ -n "$2" ] && [ "$2" != "-" ]; then
    exec < "$2"
fi
exec socat -t "${SERIAL_DEVICE_HOLD:-1}" "pty,raw,echo=0,link=$port" STDIO
