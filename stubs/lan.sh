#!/usr/bin/env bash
# The stand-in LAN: network namespaces pc1 (10.77.0.1/24) and pc2 (10.77.0.2/24) joined by a veth pair,
# loopback up in each. Usage: stubs/lan.sh PC COMMAND [ARGS...] runs COMMAND inside PC. Root only; safe to run again.
set -e
for pc in pc1 pc2; do
  [ -e "/run/netns/$pc" ] || ip netns add "$pc"
  ip -n "$pc" link set lo up
done
if ! ip -n pc1 link show lan1 >/dev/null 2>&1; then
  ip link add lan1 netns pc1 type veth peer name lan2 netns pc2
  ip -n pc1 addr add 10.77.0.1/24 dev lan1
  ip -n pc2 addr add 10.77.0.2/24 dev lan2
fi
ip -n pc1 link set lan1 up
ip -n pc2 link set lan2 up
pc=${1:?usage: stubs/lan.sh pc1|pc2 COMMAND [ARGS...]}
shift
exec ip netns exec "$pc" "$@"
