#!/usr/bin/env bash
# Starts the OAuth and Gmail stand-ins on 127.0.0.1 with a certificate made here, builds the example and runs it.
set -euo pipefail
cd "$(dirname "$0")"
work=$(mktemp -d)
trap 'kill $(jobs -p) 2>/dev/null; rm -rf "$work"' EXIT
openssl req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=127.0.0.1 -keyout "$work/key.pem" -out "$work/cert.pem" 2>/dev/null
python3 ../stubs/oauth_server.py --cert "$work/cert.pem" --key "$work/key.pem" --client example:secret > "$work/oauth.out" 2> "$work/oauth.log" &
until grep -q PORT "$work/oauth.out" 2>/dev/null; do sleep 0.2; done
oauth=$(awk '{print $2}' "$work/oauth.out")
python3 ../stubs/gmail_server.py --cert "$work/cert.pem" --key "$work/key.pem" --tokeninfo "https://127.0.0.1:$oauth/tokeninfo" > "$work/gmail.out" 2> "$work/gmail.log" &
until grep -q PORT "$work/gmail.out" 2>/dev/null; do sleep 0.2; done
gmail=$(awk '{print $2}' "$work/gmail.out")
dotnet build -nologo -v q Example.csproj >/dev/null
mono bin/Debug/net48/Example.exe "https://127.0.0.1:$oauth/token" example secret 127.0.0.1 "$gmail"
