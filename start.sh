#!/usr/bin/env bash
# Starts the stand-in game server, then the game (example/, the host's part) with its console on this terminal,
# and stops the server when the game quits.
set -e
cd "$(dirname "$0")"
log=$(mktemp -t gameserver.XXXXXX.log)
for project in stubs/GameServer example; do
    dotnet build "$project" -nologo -v q >"$log" 2>&1 || { cat "$log"; exit 1; }
done
dotnet run --no-build --project stubs/GameServer >"$log" 2>&1 &
server=$!
trap 'kill $server 2>/dev/null; wait $server 2>/dev/null' EXIT
for _ in $(seq 100); do
    (exec 3<>/dev/tcp/127.0.0.1/5000) 2>/dev/null && break
    sleep 0.2
done
echo "stand-in game server started (log: $log)"
dotnet example/bin/Debug/net10.0/Example.dll
