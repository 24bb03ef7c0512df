#!/usr/bin/env bash
# Starts the REST server stand-in from stubs/ on a free port on 127.0.0.1, runs the example
# against it, and stops the server afterwards.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build stubs/RestServer -nologo -v q
dotnet build example -nologo -v q
log=$(mktemp)
data=$(mktemp -d)
dotnet stubs/RestServer/bin/Debug/net10.0/PersistenceFramework.Stubs.RestServer.dll --user demo:demo > "$log" 2>&1 &
server=$!
trap 'kill "$server" 2>/dev/null; rm -rf "$log" "$data"' EXIT
for _ in $(seq 100); do
    grep -q "^Listening on " "$log" && break
    sleep 0.1
done
url=$(sed -n 's/^Listening on //p' "$log")
[ -n "$url" ] || { cat "$log"; exit 1; }
# A fresh data folder makes each run the app's first launch (no device id saved yet).
XDG_DATA_HOME="$data" dotnet run --project example --no-build -- "$url"
