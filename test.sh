#!/bin/bash
# Builds the pseudo-terminal modem and USB drive shims and runs every test of the solution.
set -e
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -o stubs/ptymodem.so stubs/ptymodem.c -ldl
gcc -shared -fPIC -O2 -o stubs/usbdrive.so stubs/usbdrive.c -ldl
LD_PRELOAD="$PWD/stubs/ptymodem.so" dotnet test Program.slnx "$@"
