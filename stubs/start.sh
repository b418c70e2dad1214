#!/usr/bin/env bash
# Starts the stand-ins that GoogleLib's jobs run against on a machine that reaches no Google host:
# makes the stand-in server's certificate once, trusts it for Mono, builds and starts the server in
# the background, and prints the lines to export: eval "$(bash stubs/start.sh)"
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
port=${GOOGLE_STANDIN_PORT:-8443}
cert="$here/cert"
if [ ! -f "$cert/cert.pfx" ]; then
  mkdir -p "$cert"
  # A subject of its own, since Mono's trust store files certificates by subject.
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Stand-in Google $(date +%s%N)" \
    -addext "subjectAltName=DNS:accounts.google.com,DNS:oauth2.googleapis.com,DNS:www.googleapis.com,DNS:tasks.googleapis.com" \
    -addext "basicConstraints=critical,CA:TRUE" -keyout "$cert/key.pem" -out "$cert/cert.pem" 2>/dev/null
  # Mono reads PKCS#12 files written with the older algorithms only.
  openssl pkcs12 -export -in "$cert/cert.pem" -inkey "$cert/key.pem" -out "$cert/cert.pfx" -passout pass: \
    -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1
fi
cert-sync --user "$cert/cert.pem" >/dev/null
# Built without the proxy, which an earlier run may have left exported.
env -u https_proxy -u http_proxy dotnet build "$here/Server" -o "$here/Server/bin/out" >&2
listening() { (: </dev/tcp/127.0.0.1/"$port") 2>/dev/null; }
if ! listening; then
  nohup mono "$here/Server/bin/out/GoogleServer.exe" "$port" "$cert/cert.pfx" >"$here/server.log" 2>&1 &
  for _ in $(seq 50); do listening && break; sleep 0.2; done
fi
echo "export https_proxy=http://127.0.0.1:$port http_proxy=http://127.0.0.1:$port no_proxy=localhost,127.0.0.1"
echo "export PATH=\"$here:\$PATH\""
