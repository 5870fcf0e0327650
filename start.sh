#!/usr/bin/env bash
# Builds the launcher and the stand-ins, starts ModHost (the stand-in for the launcher's servers)
# on this machine and then the launcher under Mono, under Xvfb when there is no display.
# Extra arguments go to the launcher (for example --tray). Needs root for port 443 and /etc/hosts.
set -euo pipefail
cd "$(dirname "$0")"
out="$PWD/out"
dotnet build src -c Release -o "$out/launcher" -nologo -v q
dotnet build stubs/BF2 -c Release -o "$out/bf2" -nologo -v q
dotnet build stubs/ModHost -c Release -o "$out/modhost" -nologo -v q

run="$out/run"
mkdir -p "$run"
if [ ! -f "$run/cert.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=localhost" \
    -addext "subjectAltName=DNS:localhost,DNS:api.bflist.io" \
    -keyout "$run/key.pem" -out "$run/cert.pem" 2>/dev/null
fi
cert-sync --quiet --user "$run/cert.pem"
grep -q "api.bflist.io" /etc/hosts || echo "127.0.0.1 api.bflist.io" >> /etc/hosts

# The content folder is copied fresh, with this build as the update host's new launcher.
rm -rf "$run/content"
cp -r stubs/ModHost/content "$run/content"
cp "$out/launcher/BF2ModLauncher.exe" "$run/content/launcher/rw3.exe"
(cd "$run" && exec dotnet "$out/modhost/ModHost.dll" content cert.pem key.pem 443 8787 > modhost.log 2>&1) &
host=$!
trap 'kill $host 2>/dev/null || true' EXIT
for _ in $(seq 50); do grep -q "ModHost:" "$run/modhost.log" 2>/dev/null && break; sleep 0.2; done

# Settings point every server address at ModHost; the user's other choices are kept.
python3 - "$out/launcher/launcher_settings.json" <<'PY'
import json, os, sys
path = sys.argv[1]
settings = json.load(open(path, encoding="utf-8-sig")) if os.path.exists(path) else {}
settings.update(P2pCatalogUrl="https://localhost/torrents/p2p-files.json",
                LauncherUpdateUrl="http://localhost:8787/launcher/", WebPanelUrl="http://localhost:8787/panel")
json.dump(settings, open(path, "w"), indent=2)
PY
cat > "$out/launcher/launcher_servers.json" <<'JSON'
[
  { "Name": "ModHost HTTPS", "BaseUrl": "https://localhost/mirror/" },
  { "Name": "ModHost HTTP", "BaseUrl": "http://localhost:8787/mirror/" }
]
JSON
cp "$out/bf2/BF2.exe" "$out/launcher/BF2.exe"

cd "$out/launcher"
if [ -n "${DISPLAY:-}" ]; then mono BF2ModLauncher.exe "$@"; else xvfb-run -a mono BF2ModLauncher.exe "$@"; fi
