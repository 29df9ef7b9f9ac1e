#!/usr/bin/env bash
# Stand-in for the publisher's release step, for the update server of stubs/nginx.conf: builds
# MailPopup VERSION (four parts) from these sources, signs a release document that points at it
# (RSA 2048, PKCS#1 v1.5 with SHA-256) and puts both into stubs/work/www. It also writes the feed
# file stubs/work/feed.txt (URL, modulus, exponent) that a build embeds with -p:UpdateFeed=FILE.
# The private key stays in stubs/work/update.key. Usage: stubs/release.sh VERSION
set -euo pipefail
cd "$(dirname "$0")/.."
work=$PWD/stubs/work
version=${1:?usage: stubs/release.sh VERSION}
server=https://localhost:8443
[ -f "$work/update.key" ] || openssl genrsa -out "$work/update.key" 2048 2>/dev/null
modulus=$(openssl rsa -in "$work/update.key" -noout -modulus | cut -d= -f2 | perl -ne 'chomp; print pack "H*", $_' | base64 -w0)
printf '%s\n%s\n%s\n' "$server/release.json" "$modulus" AQAB > "$work/feed.txt"
build=$work/build-$version
dotnet build src -c Release -nologo -v quiet -p:Version="$version" -p:UpdateFeed="$work/feed.txt" \
  -p:IntermediateOutputPath="$build/obj/" -o "$build"
package=MailPopup-$version.exe
cp "$build/MailPopup.exe" "$work/www/$package"
printf '{"product":"MailPopup","version":"%s","url":"%s/%s","sha256":"%s","size":%s}' "$version" "$server" "$package" \
  "$(sha256sum "$work/www/$package" | cut -d' ' -f1)" "$(stat -c %s "$work/www/$package")" > "$work/payload.json"
printf '{"payload":"%s","signature":"%s"}' "$(base64 -w0 "$work/payload.json")" \
  "$(openssl dgst -sha256 -sign "$work/update.key" "$work/payload.json" | base64 -w0)" > "$work/www/release.json"
