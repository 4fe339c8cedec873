#!/usr/bin/env bash
# Starts a throw-away PostgreSQL 15 for the tests and hands them its connection string.
#
#   source .ci/postgres.sh   -> exports ALNERIO_TEST_PG (and ALNERIO_TEST_PG_DATA, its data folder)
#   bash .ci/postgres.sh     -> prints ALNERIO_TEST_PG=... (the server keeps running)
#
# Installs Debian's postgresql-15 if absent. The server runs as the `postgres` user (it refuses
# root), listens on 127.0.0.1 only, on a free port, with a temporary data folder.
# Stop it with: runuser -u postgres -- /usr/lib/postgresql/15/bin/pg_ctl -D "$ALNERIO_TEST_PG_DATA" stop -m fast

_alnerio_pg_start() {
    local bin=/usr/lib/postgresql/15/bin
    if [ ! -x "$bin/postgres" ] || ! command -v pg_dump >/dev/null 2>&1; then
        export DEBIAN_FRONTEND=noninteractive
        apt-get update -qq >/dev/null
        apt-get install -y -qq postgresql-15 postgresql-client-15 >/dev/null
    fi
    id postgres >/dev/null 2>&1 || useradd --system --home-dir /var/lib/postgresql --shell /bin/sh postgres

    local data user password port pwfile
    data=$(mktemp -d "${TMPDIR:-/tmp}/alnerio-pg.XXXXXX")
    user=alnerio_test
    password=alnerio_test_pw
    port=$(python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1]); s.close()')
    pwfile="$data.pw"
    printf '%s\n' "$password" > "$pwfile"
    chown postgres "$data" "$pwfile"
    chmod 700 "$data"

    runuser -u postgres -- "$bin/initdb" -D "$data/db" -U "$user" --pwfile="$pwfile" \
        --auth-local=trust --auth-host=scram-sha-256 -E UTF8 --locale=C.UTF-8 >/dev/null
    rm -f "$pwfile"
    runuser -u postgres -- "$bin/pg_ctl" -D "$data/db" -l "$data/postgres.log" -w -t 60 \
        -o "-c listen_addresses=127.0.0.1 -p $port -k $data -c max_connections=200 -c fsync=off" start >/dev/null

    export ALNERIO_TEST_PG_DATA="$data/db"
    export ALNERIO_TEST_PG="Host=127.0.0.1;Port=$port;Database=postgres;Username=$user;Password=$password"
    echo "ALNERIO_TEST_PG=$ALNERIO_TEST_PG"
}

_alnerio_pg_start
