#!/usr/bin/env bash
# Brings up the MariaDB server that the SMO stand-in (stubs/Smo) hands on to: installs Debian's
# mariadb-server if it is missing, starts a private mariadbd (its own data folder and socket, no
# TCP port) unless it is already running, and prints the socket path, the program's <Server>.
# The login is over the socket as the current OS user, who gets an account of the same name.
set -euo pipefail
dir=${SQLSCRIPTER_MARIADB_DIR:-/tmp/sqlscripter-mariadb}
socket=$dir/mariadb.sock
user=$(id -un)
export PATH=$PATH:/usr/sbin
if ! command -v mariadbd >/dev/null; then
    apt-get update -q >&2
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q mariadb-server >&2
fi
if ! mariadb-admin --no-defaults --socket="$socket" --user="$user" ping >/dev/null 2>&1; then
    mkdir -p "$dir"
    if [ ! -d "$dir/data/mysql" ]; then
        mariadb-install-db --no-defaults --datadir="$dir/data" --user="$user" >"$dir/install.log" 2>&1
    fi
    setsid mariadbd --no-defaults --datadir="$dir/data" --socket="$socket" --skip-networking \
        --pid-file="$dir/mariadbd.pid" --user="$user" </dev/null >"$dir/mariadbd.log" 2>&1 &
    for _ in $(seq 60); do
        mariadb-admin --no-defaults --socket="$socket" --user="$user" ping >/dev/null 2>&1 && break
        sleep 0.5
    done
    mariadb-admin --no-defaults --socket="$socket" --user="$user" ping >/dev/null
fi
echo "$socket"
