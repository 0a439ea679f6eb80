#!/usr/bin/env bash
# Installs PostgreSQL from Debian's packages when it is missing, starts it, and creates the role and
# the measurement database with the schema that the service and the DATABASE arc mapper read.
set -euo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)

if ! ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql
fi
version=$(ls /usr/lib/postgresql | sort -V | tail -n 1)
pg_lsclusters -h | grep -q "^$version main" || pg_createcluster "$version" main
# A server killed without a shutdown leaves its lock files behind, and its pid may linger as a zombie,
# so ask the server itself, and drop the lock files when no live postgres process is left.
if ! pg_isready -q; then
  ps -u postgres -o stat= | grep -qv '^Z' ||
    rm -f "/var/lib/postgresql/$version/main/postmaster.pid" /var/run/postgresql/.s.PGSQL.*
  pg_ctlcluster "$version" main start || true
fi
for _ in $(seq 30); do pg_isready -q && break; sleep 1; done
pg_isready || { tail -n 20 "/var/log/postgresql/postgresql-$version-main.log"; exit 1; }

as_postgres() { runuser -u postgres -- psql -v ON_ERROR_STOP=1 -tAq "$@"; }
[ "$(as_postgres -c "SELECT 1 FROM pg_roles WHERE rolname = 'tomtom'")" = 1 ] ||
  as_postgres -c "CREATE ROLE tomtom LOGIN PASSWORD 'tomtom'"
[ "$(as_postgres -c "SELECT 1 FROM pg_database WHERE datname = 'tomtom'")" = 1 ] ||
  as_postgres -c "CREATE DATABASE tomtom OWNER tomtom"

export PGPASSWORD=tomtom
tomtom_psql() { psql -h localhost -U tomtom -d tomtom -v ON_ERROR_STOP=1 -q "$@"; }
tomtom_psql -f "$top/src/TomTomRealTimeDataFeed/Data/schema.sql"
# The arc matches that DatabaseArcMapper:View names: PTV street and first node to TomTom arc and first node.
tomtom_psql <<'SQL'
CREATE TABLE IF NOT EXISTS public.ptv_tomtom_match (
    street integer NOT NULL,
    fromnode integer NOT NULL,
    streettomtom text NOT NULL,
    fromnodetomtom text NOT NULL,
    PRIMARY KEY (streettomtom, fromnodetomtom)
);
CREATE OR REPLACE VIEW public.ptv_tomtom_arcs AS
    SELECT street, fromnode, streettomtom, fromnodetomtom FROM public.ptv_tomtom_match;
INSERT INTO public.ptv_tomtom_match VALUES (100, 10, '501', '9002'), (200, 20, '502', '9003')
    ON CONFLICT DO NOTHING;
SQL
echo "PostgreSQL $version is running with database tomtom"
