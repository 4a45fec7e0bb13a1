#!/bin/bash
# Starts the launcher here with its stand-ins: builds when needed, lays the stand-in configuration
# and player into the program's folder, starts the access stand-in and runs the launcher under
# Mono, stopping the stand-in when the launcher exits.
set -euo pipefail
cd "$(dirname "$0")"
out=src/bin/Debug/net48
dotnet build src --nologo -v q
cp "stubs/RalroLor Client.json" "$out/"
player=$(python3 -c 'import json, sys; print(json.load(open(sys.argv[1]))["localPlayer"])' "stubs/RalroLor Client.json")
mkdir -p "$out/$(dirname "$player")" && cp -R stubs/player/. "$out/$(dirname "$player")/"
port=$(python3 -c 'import json, sys, urllib.parse; print(urllib.parse.urlparse(json.load(open(sys.argv[1]))["accessApiUrl"]).port)' "stubs/RalroLor Client.json")
coproc server { exec python3 stubs/access_server.py "$port"; }
trap 'kill $server_PID 2>/dev/null' EXIT
read -r _ <&"${server[0]}"
if [ -n "${DISPLAY:-}" ]; then mono "$out/RalroLor.Client.exe"; else xvfb-run -a mono "$out/RalroLor.Client.exe"; fi
