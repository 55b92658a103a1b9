#!/usr/bin/env bash
# Stand-in network for TALDANIX.Check.Server: runs COMMAND... inside a network namespace of its own,
# where tchk0 (10.77.0.2) is the adapter under test and tchk1 holds the gateway and DNS server
# (10.77.0.1, dnsmasq), the vendor hosts (stubs/VendorServer) and the two public resolvers
# (10.77.0.11, 10.77.0.12). Needs root, iproute2, openssl and dnsmasq. Exits with COMMAND's code.
set -u
NS=tchk
here=$(cd "$(dirname "$0")" && pwd)
in_ns() { ip netns exec "$NS" "$@"; }
cleanup() {
    ip netns pids "$NS" 2>/dev/null | xargs -r kill 2>/dev/null
    wait
    ip netns del "$NS" 2>/dev/null
    rm -rf "/etc/netns/$NS" ${tmp:+"$tmp"}
}
cleanup
tmp=$(mktemp -d)
trap cleanup EXIT

set -e
ip netns add "$NS"
mkdir -p "/etc/netns/$NS"
echo "nameserver 10.77.0.1" > "/etc/netns/$NS/resolv.conf"
in_ns ip link set lo up
in_ns ip link add tchk0 type veth peer name tchk1
in_ns ip addr add 10.77.0.2/24 dev tchk0
for address in 10.77.0.1 10.77.0.11 10.77.0.12; do in_ns ip addr add "$address/24" dev tchk1; done
in_ns ip link set tchk0 up
in_ns ip link set tchk1 up
in_ns ip route add default via 10.77.0.1 dev tchk0

openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=portal.vendor.example \
    -addext "subjectAltName=DNS:portal.vendor.example,IP:10.77.0.11" \
    -keyout "$tmp/key.pem" -out "$tmp/cert.pem" 2>/dev/null

in_ns dnsmasq --keep-in-foreground --conf-file="$here/dnsmasq.conf" --pid-file="$tmp/dnsmasq.pid" &
in_ns dotnet run --no-build --project "$here/VendorServer" -- --urls "https://10.77.0.1:443;https://10.77.0.11:8443" \
    --Kestrel:Certificates:Default:Path="$tmp/cert.pem" --Kestrel:Certificates:Default:KeyPath="$tmp/key.pem" > "$tmp/vendor.log" 2>&1 &
set +e

for endpoint in 10.77.0.1/53 10.77.0.1/443 10.77.0.11/8443; do
    for try in $(seq 120); do
        in_ns bash -c "echo > /dev/tcp/$endpoint" 2>/dev/null && break
        [ "$try" = 120 ] && { echo "testnet: nothing answers on $endpoint" >&2; cat "$tmp/vendor.log" >&2; exit 1; }
        sleep 0.5
    done
done

in_ns env SSL_CERT_FILE="$tmp/cert.pem" CLOUDFLARE_HOSTNAME=10.77.0.11 GOOGLE_DNS_HOSTNAME=10.77.0.12 "$@"
