#!/usr/bin/env bash
# Starts (or, with "stop", stops) the two printer stand-ins: one snmpd per printer on
# 127.0.0.2:161 and 127.0.0.3:161, each from its config file beside this script. Needs root.
cd "$(dirname "$0")"
for ip in 127.0.0.2 127.0.0.3; do
  pid=/tmp/printer-$ip.pid
  [ -f $pid ] && kill "$(cat $pid)" 2>/dev/null && sleep 0.5
  rm -f $pid
  [ "${1:-}" = stop ] || snmpd -f -Lo -C -m "" -c "$PWD/printer-$ip.conf" -p $pid udp:$ip:161 > /tmp/printer-$ip.log 2>&1 &
done
sleep 1
