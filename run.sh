#!/usr/bin/env bash
# Builds everything, lays out run/ (ignored by git) with the service, its config and the stand-ins
# from stubs/, starts the stand-ins and runs the service in the console: ENTER stops it.
set -euo pipefail
cd "$(dirname "$0")"
root=$PWD

dotnet build WebRepSyncService.sln
mkdir -p run
cp -r src/bin/Debug/. run/

api_key=local-dev-key
if [ ! -f run/sync_config.json ]; then
  cat > run/sync_config.json <<EOF
{
  "restaurant_id": "REST_1",
  "web_sync_url": "http://127.0.0.1:8000/api/loyalty/sync-cards",
  "web_command_url": "http://127.0.0.1:8000/api/loyalty/service-commands",
  "web_api_key": "$api_key",
  "cardserv_host": "127.0.0.1",
  "local_web_port": 8999,
  "language": "lv",
  "log_level": "INFO"
}
EOF
fi

[ -f run/cardbase.json ] || cp stubs/CscSyncWorker/sample_cardbase.json run/cardbase.json

pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT
mono stubs/HorecaCloud/bin/Debug/HorecaCloud.exe 8000 "$api_key" "$root/run/cloud" > run/cloud.log 2>&1 &
pids+=($!)

export PATH="$root/stubs:$PATH"
cd run
mono WebRepSyncService.exe --console
