#!/usr/bin/env bash
# Makes the monitoring stand-in's self-signed localhost certificate (out/cert) when missing and adds it to the
# machine's trust store; Debian's ca-certificates-mono hook carries it into Mono's store, which keys certificates by
# subject: each new certificate gets a subject of its own. Needs root.
set -euo pipefail
dir="$(cd "$(dirname "$0")/../.." && pwd)/out/cert"
if [ ! -f "$dir/localhost.pem" ]; then
    mkdir -p "$dir"
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost/O=PluginMain stand-in $(date +%s)" \
        -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" -addext "basicConstraints=critical,CA:TRUE" \
        -keyout "$dir/localhost.key" -out "$dir/localhost.pem" 2>/dev/null
fi
if ! cmp -s "$dir/localhost.pem" /usr/local/share/ca-certificates/pluginmain-localhost.crt; then
    cp "$dir/localhost.pem" /usr/local/share/ca-certificates/pluginmain-localhost.crt
    update-ca-certificates >/dev/null 2>&1
fi
