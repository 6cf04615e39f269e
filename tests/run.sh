#!/usr/bin/env bash
# Installs what the tests need (as root, on Debian), starts a display and the cloud stand-in,
# runs every test, then stops what it started.
set -euo pipefail
cd "$(dirname "$0")/.."
export DEBIAN_FRONTEND=noninteractive
apt-get update -qq
apt-get install -y -qq --no-install-recommends xvfb x11-utils xsel xdotool xdg-utils curl libfontconfig1 libx11-6 libice6 libsm6 \
    postgresql unixodbc odbc-postgresql >/dev/null

# PostgreSQL with the test role, database and table, reached through the DSN of tests/data/odbc.ini.
pg_ctlcluster $(pg_lsclusters -h | awk 'NR==1 {print $1, $2}') start 2>/dev/null || true
for _ in $(seq 1 60); do pg_isready -q -h localhost && break; sleep 1; done
psql_admin() { su postgres -c "psql -qtA -c \"$1\""; }
[ "$(psql_admin "SELECT 1 FROM pg_roles WHERE rolname = 'gslocal'")" = 1 ] ||
    psql_admin "CREATE ROLE gslocal LOGIN PASSWORD 'gslocal'"
[ "$(psql_admin "SELECT 1 FROM pg_database WHERE datname = 'gslocal_test'")" = 1 ] ||
    psql_admin "CREATE DATABASE gslocal_test OWNER gslocal"
PGPASSWORD=gslocal PGOPTIONS='--client-min-messages=warning' \
    psql -q -v ON_ERROR_STOP=1 -h localhost -U gslocal -d gslocal_test -f tests/data/items.sql
export ODBCINI="$PWD/tests/data/odbc.ini"

# The link tests start the program itself, which needs a display.
rm -f /tmp/.X98-lock /tmp/.X11-unix/X98
Xvfb :98 -screen 0 1280x800x24 >/dev/null 2>&1 &
XVFB_PID=$!
export DISPLAY=:98
source stubs/Cloud/start.sh
trap 'kill $CLOUD_PID $XVFB_PID 2>/dev/null || true' EXIT

dotnet test tests/LocalApp.Tests
