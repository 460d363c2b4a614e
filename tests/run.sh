#!/usr/bin/env bash
# Builds the solution, then runs every test inside a network namespace of its own, so that the
# program's mDNS traffic stays on this machine (loopback with multicast on).
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build CreatorCompanion.sln
out=$(mktemp)
status=0
unshare -n bash -c 'ip link set lo up multicast on && ip route add 224.0.0.0/4 dev lo && dotnet test CreatorCompanion.sln --no-build "$@"' bash "$@" | tee "$out" || status=$?
echo "$(grep -oP 'Passed:\s+\K\d+' "$out" | tail -1 || echo 0) passed, $(grep -oP 'Failed:\s+\K\d+' "$out" | tail -1 || echo 0) failed"
rm -f "$out"
exit $status
