#!/usr/bin/env bash
# Stand-in for the MES Oracle server: starts a fresh MariaDB (Debian's mariadb-server) on 127.0.0.1
# in sql_mode=ORACLE, loads src/DllService/schema.sql and stubs/procedures.sql, and prints on stdout
# the MES_CONNECTION to use:  eval "$(bash stubs/start-db.sh)"
# Run again, it ends the server it started before and starts clean.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
dir=${MES_DB_DIR:-/tmp/mes-db}
port=${MES_DB_PORT:-3307}

if ! command -v mariadbd >/dev/null && [ ! -x /usr/sbin/mariadbd ]; then
    apt-get update >&2
    DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends mariadb-server mariadb-client >&2
fi
export PATH=$PATH:/usr/sbin

if [ -f "$dir/pid" ]; then
    pid=$(cat "$dir/pid")
    kill "$pid" 2>/dev/null || true
    while kill -0 "$pid" 2>/dev/null; do sleep 0.2; done
fi
rm -rf "$dir"
mkdir -p "$dir"
mariadb-install-db --no-defaults --user=root --datadir="$dir/data" --lower-case-table-names=1 >/dev/null
mariadbd --no-defaults --user=root --datadir="$dir/data" --socket="$dir/sock" --pid-file="$dir/pid" \
    --bind-address=127.0.0.1 --port="$port" --skip-log-bin --lower-case-table-names=1 \
    --sql-mode=ORACLE --character-set-server=utf8mb4 --collation-server=utf8mb4_bin >"$dir/log" 2>&1 &
for i in $(seq 1 100); do
    mariadb-admin --no-defaults --socket="$dir/sock" ping >/dev/null 2>&1 && break
    sleep 0.2
done

db="mariadb --no-defaults --socket=$dir/sock --default-character-set=utf8mb4"
$db -e "CREATE DATABASE mes; CREATE USER mes@'127.0.0.1' IDENTIFIED BY 'mes'; GRANT ALL ON mes.* TO mes@'127.0.0.1';"
$db mes < "$here/../src/DllService/schema.sql"
$db mes < "$here/procedures.sql"
echo "export MES_CONNECTION='Data Source=127.0.0.1:$port/mes;User ID=mes;Password=mes'"
