#!/bin/bash
# Builds the site and starts MariaDB, the FastCGI server and nginx: http://127.0.0.1:8080/Sdk.ashx
set -e
cd "$(dirname "$0")/.."
dotnet build src/Security.csproj -nologo -v q
mkdir -p run

service mariadb start > run/mariadb.log 2>&1 || { cat run/mariadb.log; exit 1; }
mariadb -uroot <<'SQL'
CREATE DATABASE IF NOT EXISTS security;
CREATE USER IF NOT EXISTS 'security'@'localhost' IDENTIFIED BY 'security';
GRANT ALL ON security.* TO 'security'@'localhost';
SQL
mariadb -uroot security < src/qk_sdk.sql

# a second start takes the place of the first
if [ -f run/fastcgi.pid ]; then kill "$(cat run/fastcgi.pid)" 2>/dev/null || true; fi
if [ -f run/nginx.pid ]; then nginx -p "$PWD/" -c scripts/nginx.conf -e run/nginx.err -s stop || true; sleep 1; fi

LD_LIBRARY_PATH="$PWD/src/bin" nohup fastcgi-mono-server4 /applications=/:"$PWD/src" /socket=tcp:127.0.0.1:9001 \
    < /dev/null > run/fastcgi.log 2>&1 &
echo $! > run/fastcgi.pid
nginx -p "$PWD/" -c scripts/nginx.conf -e run/nginx.err

for i in $(seq 120); do
    if curl -sf http://127.0.0.1:8080/Sdk.ashx > /dev/null; then
        echo "serving http://127.0.0.1:8080/Sdk.ashx"
        exit 0
    fi
    sleep 1
done
echo "the site did not answer; see run/fastcgi.log" >&2
exit 1
