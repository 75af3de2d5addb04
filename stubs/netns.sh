#!/usr/bin/env bash
# Private network for the stand-in units: two network namespaces joined by a veth pair, the unit
# (UNIT_IP) in one, the given command (HOST_IP) in the other, so that the command's only Ethernet
# interface faces the unit and its broadcasts go nowhere else. Everything is removed on exit.
#   stubs/netns.sh COMMAND [ARGS...]     (as root)
# UNIT is the unit's command line, started in its namespace (default: the pipe profiler unit on
# every address there, serial 1234); UNIT= runs the command with no unit. UNIT_PORT is a UDP port
# the unit listens on once it is ready (default 12345); UNIT_PORT= waits for the unit's capture (a
# packet socket) instead. The unit's end of the veth pair is named unit0.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
HOST_IP=${HOST_IP:-10.77.0.1}
UNIT_IP=${UNIT_IP:-10.77.0.2}
UNIT=${UNIT-mono $here/Units/bin/Debug/net48/Units.exe pipe 0.0.0.0 1234}
UNIT_PORT=${UNIT_PORT-12345}
[ $# -gt 0 ] || { echo "usage: [UNIT='unit command'] $0 command [args...]" >&2; exit 2; }

tag=nn$$
hostns=${tag}h
unitns=${tag}u
unitpid=
cleanup() {
  if [ -n "$unitpid" ]; then kill "$unitpid" 2>/dev/null || true; wait "$unitpid" 2>/dev/null || true; fi
  ip netns del "$hostns" 2>/dev/null || true
  ip netns del "$unitns" 2>/dev/null || true
}
trap cleanup EXIT
trap 'exit 130' INT TERM

ip netns add "$hostns"
ip netns add "$unitns"
ip link add "${tag}a" netns "$hostns" type veth peer name unit0 netns "$unitns"
ip -n "$hostns" addr add "$HOST_IP/24" dev "${tag}a"
ip -n "$unitns" addr add "$UNIT_IP/24" dev unit0
for ns in "$hostns" "$unitns"; do
  ip -n "$ns" link set lo up
done
ip -n "$hostns" link set "${tag}a" up
ip -n "$unitns" link set unit0 up

if [ -n "$UNIT" ]; then
  # No terminal for the unit: a Ctrl-C meant for the command leaves it running.
  ip netns exec "$unitns" $UNIT </dev/null >&2 &
  unitpid=$!
  if [ -n "$UNIT_PORT" ]; then ready=(-lun "sport = :$UNIT_PORT"); else ready=(-0); fi
  for i in $(seq 100); do
    ip netns exec "$unitns" ss -H "${ready[@]}" | grep -q . && break
    kill -0 "$unitpid" 2>/dev/null || { echo "unit did not start" >&2; exit 1; }
    sleep 0.2
  done
fi

set +e
ip netns exec "$hostns" "$@"
