#!/usr/bin/env bash
# Starts the monitoring stand-in (built by 'dotnet build PluginMain.slnx') on https://localhost:5443 with its data folder.
set -euo pipefail
root="$(cd "$(dirname "$0")/../.." && pwd)"
bash "$root/stubs/MonitoringService/cert.sh"
exec dotnet "$root/out/MonitoringService/MonitoringService.dll" --urls https://localhost:5443 --data "$root/out/MonitoringData" \
    --Kestrel:Certificates:Default:Path="$root/out/cert/localhost.pem" --Kestrel:Certificates:Default:KeyPath="$root/out/cert/localhost.key"
