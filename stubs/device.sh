#!/usr/bin/env bash
# Device stand-in: sends the announcement given as its argument as a UDP datagram to port 65000
# on 127.0.0.1 once a second, until stopped.
# Usage: stubs/device.sh '{"assemblySerial": "100140-01", "serial": "A1", "ip": "192.0.2.10"}'
while true; do
  printf '%s' "$1" > /dev/udp/127.0.0.1/65000
  sleep 1
done
