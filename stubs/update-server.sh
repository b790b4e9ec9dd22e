#!/bin/bash
# Stand-in for the release host https://downloads.example, which cannot be had here. Run as root:
# it publishes one release ZIP with its manifest fms-update.json, trusts a self-signed certificate
# for downloads.example, points that name at 127.0.0.1 and serves HTTPS on port 443 until stopped.
# Usage: stubs/update-server.sh RELEASE.zip VERSION [NOTE...]
set -e
[ $# -ge 2 ] || { echo "usage: $0 RELEASE.zip VERSION [NOTE...]" >&2; exit 2; }
zip=$1 version=$2; shift 2
dir=$(mktemp -d); cp "$zip" "$dir/fms-$version.zip"; cd "$dir"
notes=$(python3 -c 'import json,sys;print(json.dumps(sys.argv[1:],ensure_ascii=False))' "$@")
echo "{\"schemaVersion\":1,\"version\":\"$version\",\"downloadUrl\":\"https://downloads.example/fms-$version.zip\",\"bytes\":$(stat -c %s "fms-$version.zip"),\"sha256\":\"$(sha256sum "fms-$version.zip" | cut -d' ' -f1)\",\"notes\":{\"ru\":$notes}}" > fms-update.json
# One key and certificate, made on the first start and kept, so a restart serves the one already trusted.
ca=/usr/local/share/ca-certificates/downloads.example.crt key=/etc/ssl/private/downloads.example.key
[ -s "$ca" ] && [ -s "$key" ] || openssl req -x509 -newkey rsa:2048 -nodes -keyout "$key" -out "$ca" -days 3650 -subj /CN=downloads.example -addext subjectAltName=DNS:downloads.example 2>/dev/null
update-ca-certificates >/dev/null 2>&1
grep -q ' downloads.example$' /etc/hosts || echo '127.0.0.1 downloads.example' >> /etc/hosts
echo "serving $dir on https://downloads.example/ (Ctrl+C stops)"
exec openssl s_server -accept 127.0.0.1:443 -cert "$ca" -key "$key" -WWW -quiet
