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
sql_password=local-sql-pw
xml_password=local-xml-pw
if [ ! -f run/sync_config.json ]; then
  cat > run/sync_config.json <<EOF
{
  "restaurant_id": "REST_1",
  "web_sync_url": "http://127.0.0.1:8000/api/loyalty/sync-cards",
  "web_command_url": "http://127.0.0.1:8000/api/loyalty/service-commands",
  "web_api_key": "$api_key",
  "cardserv_host": "127.0.0.1",
  "local_web_port": 8999,
  "sql_server": "127.0.0.1,14330",
  "sql_database": "RK7",
  "sql_auth_type": "sql",
  "sql_user": "sa",
  "sql_password": "$sql_password",
  "rk7_ref_url": "http://127.0.0.1:8086/rk7api/v0/xmlinterface.xml",
  "rk7_ref_user": "HTTP_USER",
  "rk7_ref_password": "$xml_password",
  "language": "lv",
  "log_level": "INFO"
}
EOF
fi

[ -f run/cardbase.json ] || cp stubs/CscSyncWorker/sample_cardbase.json run/cardbase.json

# The RK7 stand-in's databases: the one named by sql_database gets the schema and sample data once.
rk7=stubs/Rk7Server
database=$(sed -n 's/.*"sql_database": *"\([^"]*\)".*/\1/p' run/sync_config.json)
mkdir -p run/rk7data
[ -f "run/rk7data/$database.db" ] || mono $rk7/bin/Debug/Rk7Server.exe --load "run/rk7data/$database.db" $rk7/schema.sql $rk7/sample_data.sql

pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT
mono stubs/HorecaCloud/bin/Debug/HorecaCloud.exe 8000 "$api_key" "$root/run/cloud" > run/cloud.log 2>&1 &
pids+=($!)

mono $rk7/bin/Debug/Rk7Server.exe 14330 8086 "$root/run/rk7data" sa "$sql_password" HTTP_USER "$xml_password" "$database" > run/rk7.log 2>&1 &
pids+=($!)

export PATH="$root/stubs:$PATH"
cd run
mono WebRepSyncService.exe --console
