#!/bin/bash
# Stand-in for the SQL Server instance GABINET, run as root: the PostgreSQL cluster "gabinet", made if missing and
# started, its database master with the views that the check reads, and the login sa with the password in GABINET_SA_PASSWORD.
set -euo pipefail
[ -n "$(pg_lsclusters -h | awk '$2 == "gabinet"')" ] || pg_createcluster "$(ls /usr/lib/postgresql | sort -n | tail -1)" gabinet
read -r version name port status rest < <(pg_lsclusters -h | awk '$2 == "gabinet"')
[ "$status" = online ] || pg_ctlcluster "$version" gabinet start
psql() { runuser -u postgres -- psql -p "$port" -v ON_ERROR_STOP=1 -qtA "$@"; }
psql -c "SELECT 1 FROM pg_database WHERE datname = 'master'" | grep -q 1 || psql -c 'CREATE DATABASE master'
psql -d master -v password="$GABINET_SA_PASSWORD" <<'SQL'
CREATE OR REPLACE VIEW sysdatabases AS SELECT datname::text AS name FROM pg_database;
CREATE SCHEMA IF NOT EXISTS dbo;
CREATE OR REPLACE VIEW dbo.syslogins AS SELECT rolname::text AS loginname FROM pg_roles WHERE rolcanlogin;
SELECT 'CREATE ROLE sa' WHERE NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'sa') \gexec
ALTER ROLE sa LOGIN SUPERUSER PASSWORD :'password';
SQL
