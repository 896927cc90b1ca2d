#!/usr/bin/env bash
# bash run.sh start | test | stop
# start: installs what is missing, builds, starts PostgreSQL (new database from src/schema.sql), mosquitto,
# the device stand-in, fastcgi-mono-server4 and nginx, and prints the site's address.
# test: the same, then runs the tests and stops what it started.
set -e
here=$(cd "$(dirname "$0")" && pwd)
site=$here/src
state=/tmp/galtavex
export PGPASSWORD=galtavex

install() {
    need=""
    for p in mono-complete mono-fastcgi-server4 nginx-light mosquitto libmosquitto1 postgresql curl; do
        dpkg -s $p >/dev/null 2>&1 || need="$need $p"
    done
    if [ -n "$need" ]; then
        apt-get update -q
        DEBIAN_FRONTEND=noninteractive apt-get install -y -q $need
    fi
}

started() {
    for i in $(seq 1 60); do
        "$@" >/dev/null 2>&1 && return 0
        sleep 1
    done
    echo "not ready: $*" >&2
    return 1
}

start() {
    install
    stop
    dotnet build "$site/middleware.csproj" -v q -nologo
    dotnet build "$here/stubs/DeviceStandIn/DeviceStandIn.csproj" -v q -nologo
    rm -rf "$site/datatext"
    mkdir -p $state "$site/datatext/data" "$site/datatext/device"
    echo "root $site;" > $state/root.conf
    service postgresql start
    started su postgres -c "psql -c 'select 1'"
    su postgres -c "psql -q -c \"drop database if exists galtavex\" -c \"drop role if exists galtavex\" -c \"create role galtavex login password 'galtavex'\" -c \"create database galtavex owner galtavex\""
    psql -h 127.0.0.1 -U galtavex -d galtavex -q -v ON_ERROR_STOP=1 -f "$site/schema.sql"
    mosquitto -c "$here/mosquitto.conf" > $state/mosquitto.log 2>&1 &
    echo $! > $state/mosquitto.pid
    started bash -c "echo > /dev/tcp/127.0.0.1/1883"
    mono "$here/stubs/DeviceStandIn/bin/DeviceStandIn.exe" > $state/standin.log 2>&1 &
    echo $! > $state/standin.pid
    (cd "$site" && MONO_IOMAP=all exec fastcgi-mono-server4 /applications=/:"$site" /socket=tcp:127.0.0.1:9001) > $state/fastcgi.log 2>&1 &
    echo $! > $state/fastcgi.pid
    nginx -p $state -c "$here/nginx.conf" > $state/nginx.log 2>&1 &
    echo $! > $state/nginx.pid
    started curl -sf "http://127.0.0.1:8085/GetNodeData.asmx?WSDL"
    echo "site: http://127.0.0.1:8085/"
}

stop() {
    for f in $state/*.pid; do
        [ -f "$f" ] || continue
        pid=$(cat "$f")
        kill "$pid" 2>/dev/null || true
        rm -f "$f"
    done
}

case "$1" in
    start) start ;;
    stop) stop ;;
    test)
        start
        trap stop EXIT
        SITE_DIR="$site" dotnet test "$here/tests/Middleware.Tests/Middleware.Tests.csproj" -nologo
        ;;
    *) echo "usage: bash run.sh start|test|stop" >&2; exit 2 ;;
esac
