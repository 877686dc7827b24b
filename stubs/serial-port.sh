#!/usr/bin/env bash
# Stand-in for the serial port's entry in sysfs, not a device: runs COMMAND in a private mount and PID
# namespace (as root) whose /sys/class/tty lists only NAME, so that .NET's SerialPort.GetPortNames
# lists /dev/NAME, where stubs/rru9816.py links its pseudo-terminal; when COMMAND ends, all it started
# ends with it and the link is removed.
# Usage: bash stubs/serial-port.sh NAME COMMAND [ARG ...]   (NAME such as ttyUSB9)
set -euo pipefail
name=$1
shift
trap 'rm -f "/dev/$name"' EXIT
unshare -m -p -f bash -c 'mount -t tmpfs tmpfs /sys/class/tty && mkdir -p "/sys/class/tty/$0/device/tty" && exec "$@"' "$name" "$@"
