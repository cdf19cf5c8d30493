#!/bin/bash
# Runs the example: starts the hosts, then, while the example watches the readers, plugs a stand-in card of
# each processor path (PKCS#11, vendor middleware, CIV) into "Virtual PCD 00 00" in turn and pulls it again.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/hosts.sh
dotnet build example --nologo -v q >/dev/null
dotnet build stubs/VirtualCard --nologo -v q >/dev/null

fifo=$(mktemp -u)
mkfifo "$fifo"
dotnet run --no-build --project example < "$fifo" &
exec 3> "$fifo"
rm "$fifo"
sleep 5
for atr in 3B0450313101 3B044D574C01 3B0443495601; do
    sleep 8 | dotnet run --no-build --project stubs/VirtualCard -- 35963 "$atr"
    sleep 2
done
exec 3>&-
wait
