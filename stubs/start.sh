#!/usr/bin/env bash
# Builds Konverter and starts the stand-ins (stubs/Server: licence site, conversion service,
# update feed) on 127.0.0.1, then points the program at them through its settings.json.
# The stand-in keeps running in the background; stop it with: kill $(cat "$CONF/stubs.pid")
set -e
cd "$(dirname "$0")/.."
PORT=${PORT:-5080}
CONF=${XDG_CONFIG_HOME:-$HOME/.config}/Konverter
FEED=${FEED:-$CONF/feed}
URL=http://127.0.0.1:$PORT/

dotnet build Konverter/Konverter.csproj -c Release -v q -nologo
dotnet build stubs/Server/Server.csproj -c Release -v q -nologo
mkdir -p "$CONF" "$FEED"
[ -f "$CONF/stubs.pid" ] && kill "$(cat "$CONF/stubs.pid")" 2>/dev/null || true
nohup dotnet stubs/Server/bin/Release/net10.0/Server.dll --urls "$URL" --feed "$FEED" >"$CONF/stubs.log" 2>&1 &
echo $! >"$CONF/stubs.pid"
for _ in $(seq 50); do
  curl -s -o /dev/null "$URL" && break
  sleep 0.2
done
cat >"$CONF/settings.json" <<JSON
{ "Site": "$URL", "Server": "$URL", "Feed": "${URL}feed/latest.json" }
JSON
echo "Stand-ins on $URL (feed folder $FEED); settings in $CONF/settings.json"
echo "Program: $PWD/Konverter/bin/Release/net10.0/Konverter"
