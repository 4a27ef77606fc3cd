#!/bin/bash
# Starts the program with what it needs from stubs/: builds it, starts the inventory service
# stand-in on 127.0.0.1 with a one-time code (the first argument, else a new one that is printed),
# and runs the program under Mono against it and the sample WMI repository. The service stops
# when the program closes. Port: INVENTORY_PORT, default 5080.
set -e
cd "$(dirname "$0")/.."
code=${1:-$(tr -dc A-Za-z0-9 </dev/urandom | head -c 10)}
port=${INVENTORY_PORT:-5080}
dotnet build src/InventoryForm.csproj -v q -nologo
dotnet build stubs/InventoryServer -v q -nologo
dotnet stubs/InventoryServer/bin/Debug/net10.0/InventoryServer.dll "$port" "$code" &
server=$!
trap 'kill $server' EXIT
until (echo > /dev/tcp/127.0.0.1/$port) 2>/dev/null; do kill -0 $server; sleep 0.2; done
echo "One-time code: $code"
INVENTORY_ENDPOINT=http://127.0.0.1:$port/api/inventory-collection/submit-production \
WMI_REPOSITORY=$PWD/stubs/wmi-repository.txt mono src/bin/Debug/net48/InventoryForm.exe
