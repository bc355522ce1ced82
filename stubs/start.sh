#!/bin/bash
# Stand-in run: starts the launcher against stubs/server.py, the stand-in for its update and
# resource hosts. Needs root: the two host names point at 127.0.0.1 only inside the launcher's own
# mount namespace (a hosts file bind-mounted over /etc/hosts); the machine's /etc/hosts is unchanged.
set -eu
cd "$(dirname "$0")/.."
[ -f stubs/www/updates.launcher.example/launcher/linux-x64/stable.json ] || python3 stubs/sign-release.py
dotnet build src -nologo -v q > /dev/null
work=$(mktemp -d)
python3 stubs/server.py "$work" > "$work/server.log" 2>&1 &
server=$!
trap 'kill $server 2> /dev/null || :; rm -rf "$work"' EXIT
until grep -q ready "$work/server.log"; do kill -0 $server; sleep 0.2; done
echo "127.0.0.1 localhost updates.launcher.example resources.download.minecraft.net" > "$work/hosts"
unshare -m sh -c 'mount --bind "$1/hosts" /etc/hosts && SSL_CERT_FILE="$1/cert.pem" exec dotnet run --no-build --project src' _ "$work"
