#!/usr/bin/env bash
# Stand-in for the machine's set-up: installs from Debian's packages what the build, the
# service and the tests need (Mono, RabbitMQ, MariaDB, PostgreSQL), starts the three servers,
# and creates the user and database that the shipped settings name, with the model
# repository's tables (stubs/schema.sql). Safe to run twice.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)

need=()
for pkg in mono-devel mono-4.0-service rabbitmq-server mariadb-server postgresql; do
  dpkg -s "$pkg" >/dev/null 2>&1 || need+=("$pkg")
done
if [ ${#need[@]} -gt 0 ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y "${need[@]}"
fi

service rabbitmq-server status >/dev/null 2>&1 || service rabbitmq-server start
service mariadb status >/dev/null 2>&1 || service mariadb start
service postgresql status >/dev/null 2>&1 || service postgresql start

for i in $(seq 1 60); do rabbitmqctl -q await_startup >/dev/null 2>&1 && break; sleep 2; done
for i in $(seq 1 60); do pg_isready -q -h localhost && break; sleep 1; done

# User syncazure, password syncazure, database repository, on both engines.
su postgres -c "psql -qtAc \"SELECT 1 FROM pg_roles WHERE rolname='syncazure'\"" | grep -q 1 \
  || su postgres -c "psql -qc \"CREATE USER syncazure PASSWORD 'syncazure'\""
su postgres -c "psql -qtAc \"SELECT 1 FROM pg_database WHERE datname='repository'\"" | grep -q 1 \
  || su postgres -c "psql -qc 'CREATE DATABASE repository OWNER syncazure'"
PGPASSWORD=syncazure PGOPTIONS="-c client_min_messages=warning" psql -q -h localhost -U syncazure -d repository -f "$here/schema.sql"

mysql -u root <<'SQL'
CREATE DATABASE IF NOT EXISTS repository;
CREATE USER IF NOT EXISTS 'syncazure'@'localhost' IDENTIFIED BY 'syncazure';
CREATE USER IF NOT EXISTS 'syncazure'@'127.0.0.1' IDENTIFIED BY 'syncazure';
GRANT ALL ON repository.* TO 'syncazure'@'localhost';
GRANT ALL ON repository.* TO 'syncazure'@'127.0.0.1';
SQL
mysql -u syncazure -psyncazure repository < "$here/schema.sql"

# CSV_GENERATION_FOLDER of the shipped settings
mkdir -p /var/lib/syncazurecloud/csv
