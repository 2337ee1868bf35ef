#!/usr/bin/env bash
# Runs CMD... on the stand-ins of this folder: installs PostgreSQL (Debian's package) when it is
# missing and starts it, recreates the stand-in ERP database from erp.sql, starts the integration
# service stand-in (Integrador/) on 127.0.0.1:5081, exports the settings that point the service at
# them and OracleStandIn=true, runs CMD, stops what it started and returns CMD's exit code.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)

if ! ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1; then
  apt-get update -q
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q postgresql >/dev/null
fi
if [ -z "$(pg_lsclusters -h)" ]; then
  pg_createcluster "$(ls /usr/lib/postgresql | sort -n | tail -n 1)" main >/dev/null
fi
read -r pg_version pg_cluster pg_port pg_status _ < <(pg_lsclusters -h | head -n 1)
started_pg=
if [ "$pg_status" != online ]; then
  pg_ctlcluster "$pg_version" "$pg_cluster" start
  started_pg=1
fi

db=renvorio_erp
export PGOPTIONS='-c client_min_messages=warning'
psql_admin() { runuser -u postgres -- psql -q -v ON_ERROR_STOP=1 -p "$pg_port" "$@"; }
psql_admin -d postgres <<SQL
DROP DATABASE IF EXISTS $db WITH (FORCE);
DROP ROLE IF EXISTS renvorio;
CREATE ROLE renvorio LOGIN PASSWORD 'renvorio';
CREATE DATABASE $db OWNER renvorio ENCODING 'UTF8' TEMPLATE template0;
ALTER DATABASE $db SET search_path = mgglo, mgcon, mgcustom, mgfin, mgven, mgest, public;
SQL
PGPASSWORD=renvorio psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -p "$pg_port" -U renvorio -d $db -f "$here/erp.sql" >/dev/null

export OracleStandIn=true
export ConnectionStrings__Oracle="Host=127.0.0.1;Port=$pg_port;Database=$db;Username=renvorio;Password=renvorio"
export UsaOwner="${UsaOwner:-true}"

integrador_pid=
stop() {
  if [ -n "$integrador_pid" ]; then kill "$integrador_pid" 2>/dev/null || true; wait "$integrador_pid" 2>/dev/null || true; fi
  if [ -n "$started_pg" ]; then pg_ctlcluster "$pg_version" "$pg_cluster" stop; fi
}
trap stop EXIT

dotnet build -v q -nologo "$here/Integrador" >/dev/null
ConnectionString="$ConnectionStrings__Oracle" dotnet "$here/Integrador/bin/Debug/net10.0/Integrador.dll" \
  --urls http://127.0.0.1:5081 >/dev/null &
integrador_pid=$!
for _ in $(seq 120); do
  (echo >/dev/tcp/127.0.0.1/5081) 2>/dev/null && break
  kill -0 "$integrador_pid" 2>/dev/null || { echo "run.sh: the integration stand-in did not start" >&2; exit 1; }
  sleep 0.5
done
export UrlIntegrador=http://127.0.0.1:5081/

rc=0
"$@" || rc=$?
exit $rc
