#!/bin/sh
# Builds the LD_PRELOAD library of the serial device stand-in (see ptyioctl.c) beside this script.
set -e
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -o libptyioctl.so ptyioctl.c -ldl
