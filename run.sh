#!/usr/bin/env bash
# Starts what a run on this machine needs, then the app: the server stand-in on 127.0.0.1:5080, a socat
# pty pair with the terminal stand-in on one end, and a settings file pointing at both in a config folder
# under DIR (a new temporary folder, or the one given, so that a second start keeps the sign-in).
# Usage: ./run.sh [DIR]
set -euo pipefail
cd "$(dirname "$0")"
dir=${1:-$(mktemp -d /tmp/vpos-run.XXXX)}
mkdir -p "$dir/config/DorvoNexVpos"
dotnet build DorvoNexVpos.sln -v q -nologo >/dev/null
trap 'kill $(jobs -p) 2>/dev/null' EXIT
socat pty,raw,echo=0,link="$dir/ttyVPOS" pty,raw,echo=0,link="$dir/ttyCAT" &
sleep 0.5
dotnet stubs/CatTerminal/bin/Debug/net10.0/CatTerminal.dll "$dir/ttyCAT" "$dir/printed.bin" >"$dir/cat.log" &
dotnet stubs/VposServer/bin/Debug/net10.0/VposServer.dll --urls http://127.0.0.1:5080 >"$dir/server.log" &
settings="$dir/config/DorvoNexVpos/settings.json"
[ -f "$settings" ] || printf '{ "serverUrl": "http://127.0.0.1:5080", "portName": "%s" }\n' "$dir/ttyVPOS" >"$settings"
echo "run folder: $dir (receipts: $dir/printed.bin, iconv -f euc-kr to read)"
XDG_CONFIG_HOME="$dir/config" dotnet DorvoNexVposApp/bin/Debug/net10.0/DorvoNexVposApp.dll
