# PostgreSQL from Debian on a free loopback port, in a throw-away cluster.
# Exports TM_TEST_PG (Npgsql connection string of superuser "tm", database "postgres"),
# TM_TEST_PG_STOP and TM_TEST_PG_START (shell commands the tests run to stop and start the server).
need_packages postgresql
pg_bin=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -1)
pg_dir="$TM_TEST_RUN/pg"
pg_port=$(free_port)
mkdir -p "$pg_dir" && chown postgres:postgres "$pg_dir"
pg_pw=$(od -An -N12 -tx1 /dev/urandom | tr -d ' \n')
printf '%s' "$pg_pw" > "$TM_TEST_RUN/pg.pw" && chown postgres "$TM_TEST_RUN/pg.pw"
su postgres -s /bin/sh -c "$pg_bin/initdb -D '$pg_dir/data' -U tm --pwfile='$TM_TEST_RUN/pg.pw' -A scram-sha-256 >/dev/null"
export TM_TEST_PG_START="su postgres -s /bin/sh -c \"$pg_bin/pg_ctl -D '$pg_dir/data' -l '$pg_dir/log' -w -o '-p $pg_port -k $pg_dir -c listen_addresses=127.0.0.1' start\" >/dev/null"
export TM_TEST_PG_STOP="su postgres -s /bin/sh -c \"$pg_bin/pg_ctl -D '$pg_dir/data' -w -m fast stop\" >/dev/null"
eval "$TM_TEST_PG_START"
STOPS+=("$TM_TEST_PG_STOP")
export TM_TEST_PG="Host=127.0.0.1;Port=$pg_port;Username=tm;Password=$pg_pw;Database=postgres"
