#!/usr/bin/env bash
# Starts a MariaDB server on 127.0.0.1:3306 (root, empty password) for the tests, unless one
# already answers there. Its data folder lives under /tmp.
set -e
if mariadb-admin -h127.0.0.1 -P3306 -uroot ping >/dev/null 2>&1; then exit 0; fi
data=/tmp/prosight-mariadb
if [ ! -d "$data/mysql" ]; then
  mkdir -p "$data"
  mariadb-install-db --datadir="$data" --user=root --auth-root-authentication-method=normal >/dev/null
fi
nohup mariadbd --datadir="$data" --user=root --port=3306 --bind-address=127.0.0.1 --socket="$data/sock" \
  --secure-file-priv="" >"$data.log" 2>&1 &
for i in $(seq 1 60); do
  mariadb-admin -h127.0.0.1 -P3306 -uroot ping >/dev/null 2>&1 && exit 0
  sleep 1
done
echo "MariaDB did not start; see $data.log" >&2
exit 1
