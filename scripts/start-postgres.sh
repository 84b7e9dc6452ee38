#!/usr/bin/env bash
# Starts a throwaway PostgreSQL cluster for the example and the tests, as the postgres user, on
# 127.0.0.1:55432 with trust authentication; does nothing when it already runs.
set -euo pipefail
PORT=55432
DATA=/tmp/zalterel-postgres
if pg_isready -q -h 127.0.0.1 -p "$PORT" 2>/dev/null; then exit 0; fi
if ! ls /usr/lib/postgresql/*/bin/initdb >/dev/null 2>&1; then
  apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -yq postgresql
fi
BIN=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)
if [ ! -s "$DATA/PG_VERSION" ]; then
  install -d -o postgres -g postgres "$DATA"
  su postgres -c "$BIN/initdb -D $DATA -U postgres -A trust" >/dev/null
fi
su postgres -c "$BIN/pg_ctl -D $DATA -l $DATA/server.log -o '-h 127.0.0.1 -p $PORT -k /tmp' -w start" >/dev/null
