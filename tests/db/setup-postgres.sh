#!/usr/bin/env bash
# The PostgreSQL server that DataTests queries through ODBC. Installs Debian's postgresql,
# odbc-postgresql and unixodbc when missing, runs a server on 127.0.0.1:55432 with its data in
# /tmp/welvaria-pg (as the postgres user), and lays out the database "welvaria" (user "welvaria",
# password "labels-pw") with a small table "items". Run it again at will: a running server is kept
# and the table is laid anew. The tests connect with the ODBC driver "PostgreSQL Unicode"; the
# variable WELVARIA_ODBC points them at another connection string.
set -euo pipefail
PORT=55432
DATA=/tmp/welvaria-pg

missing=()
for package in postgresql odbc-postgresql unixodbc; do
    dpkg -s "$package" >/dev/null 2>&1 || missing+=("$package")
done
if [ ${#missing[@]} -gt 0 ]; then
    export DEBIAN_FRONTEND=noninteractive
    apt-get update -qq
    apt-get install -y -qq "${missing[@]}" >/dev/null
fi
# The package registers its drivers in /etc/odbcinst.ini; this puts them back if that was lost.
odbcinst -q -d -n "PostgreSQL Unicode" >/dev/null 2>&1 ||
    odbcinst -i -d -f /usr/share/psqlodbc/odbcinst.ini.template >/dev/null

BIN=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)
as_postgres() { runuser -u postgres -- "$@"; }
if ! as_postgres "$BIN/pg_ctl" -D "$DATA" status >/dev/null 2>&1; then
    if [ ! -s "$DATA/PG_VERSION" ]; then
        rm -rf "$DATA"
        install -d -o postgres -g postgres -m 700 "$DATA"
        as_postgres "$BIN/initdb" -D "$DATA" -U postgres --auth-local=trust --auth-host=scram-sha-256 >/dev/null
    fi
    as_postgres "$BIN/pg_ctl" -D "$DATA" -l "$DATA/server.log" -w \
        -o "-c listen_addresses=127.0.0.1 -p $PORT -k /tmp" start >/dev/null
fi

psql() { as_postgres "$BIN/psql" -h /tmp -p "$PORT" -U postgres -v ON_ERROR_STOP=1 -q "$@"; }
psql -d postgres <<'SQL'
SET client_min_messages = warning;
DROP DATABASE IF EXISTS welvaria WITH (FORCE);
DROP ROLE IF EXISTS welvaria;
CREATE ROLE welvaria LOGIN PASSWORD 'labels-pw';
CREATE DATABASE welvaria OWNER welvaria;
SQL
psql -d welvaria <<'SQL'
SET ROLE welvaria;
CREATE TABLE items (sku text PRIMARY KEY, name text NOT NULL, batch text, qty integer, expiry date);
INSERT INTO items VALUES
    ('A-100', 'Apple juice', 'B1', 2, '2026-03-31'),
    ('A-200', 'Pear juice', 'B1', 0, NULL),
    ('A-300', 'Plum jam', 'B2', 5, '2027-01-15');
SQL
echo "PostgreSQL on 127.0.0.1:$PORT, database welvaria, table items"
