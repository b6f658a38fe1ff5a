#!/usr/bin/env bash
# Builds the Hub, the companion stand-in and the tests, runs every test under Mono, then the
# network scan test inside two network namespaces of its own (root is needed for `ip netns`).
# ApplicationData points at a fresh temporary folder for the whole run.
set -euo pipefail
cd "$(dirname "$0")/.."

export XDG_CONFIG_HOME="$(mktemp -d)"
ns_stub="wlstub$$"
ns_hub="wlhub$$"
stub_pid=""

cleanup() {
    [ -n "$stub_pid" ] && kill "$stub_pid" 2>/dev/null || true
    ip netns del "$ns_stub" 2>/dev/null || true
    ip netns del "$ns_hub" 2>/dev/null || true
    rm -rf "$XDG_CONFIG_HOME"
}
trap cleanup EXIT

dotnet build src/WelneLia.Hub.csproj
dotnet build tests/WelneLia.Hub.Tests/WelneLia.Hub.Tests.csproj
dotnet test tests/WelneLia.Hub.Tests/WelneLia.Hub.Tests.csproj --no-build --filter "Category!=Scan"

# The scan probes every host of each local /24, so it runs only between these two namespaces.
export WELNELIA_SCAN_ADDRESS=10.231.7.1
export WELNELIA_SCAN_PORT=8765
export WELNELIA_SCAN_TOKEN=scan-token
export WELNELIA_SCAN_HOST_NAME=SCAN-PC
ip netns add "$ns_stub"
ip netns add "$ns_hub"
ip link add "wlv$$a" type veth peer name "wlv$$b"
ip link set "wlv$$a" netns "$ns_stub"
ip link set "wlv$$b" netns "$ns_hub"
ip -n "$ns_stub" addr add "$WELNELIA_SCAN_ADDRESS/24" dev "wlv$$a"
ip -n "$ns_hub" addr add 10.231.7.2/24 dev "wlv$$b"
ip -n "$ns_stub" link set lo up
ip -n "$ns_stub" link set "wlv$$a" up
ip -n "$ns_hub" link set lo up
ip -n "$ns_hub" link set "wlv$$b" up

ip netns exec "$ns_stub" mono stubs/CompanionStub/bin/Debug/net48/CompanionStub.exe \
    --bind "$WELNELIA_SCAN_ADDRESS" --port "$WELNELIA_SCAN_PORT" \
    --token "$WELNELIA_SCAN_TOKEN" --host-name "$WELNELIA_SCAN_HOST_NAME" &
stub_pid=$!
for _ in $(seq 1 50); do
    ip netns exec "$ns_hub" bash -c "echo > /dev/tcp/$WELNELIA_SCAN_ADDRESS/$WELNELIA_SCAN_PORT" 2>/dev/null && break
    sleep 0.2
done

ip netns exec "$ns_hub" dotnet test tests/WelneLia.Hub.Tests/WelneLia.Hub.Tests.csproj --no-build --filter "Category=Scan"
