#!/usr/bin/env bash
# 빌드와 실행, 테스트
#   bash run.sh start : 필요한 패키지를 설치하고 빌드한 뒤, 대체 서버들과 웹 애플리케이션을 띄운다 (http://localhost/)
#   bash run.sh test  : start 한 뒤 tests/ 의 테스트를 돌린다
#   bash run.sh stop  : 띄운 것을 모두 멈춘다
set -euo pipefail
cd "$(dirname "$0")"
ROOT=$PWD
WEB=$ROOT/src/Service
RUN=/tmp/econnet-run
PG_CONN="Host=127.0.0.1;Username=econnet;Password=econnet;Database=econnet;Search Path=econnet"
STUBS="dotnet $ROOT/stubs/bin/Debug/net10.0/Stubs.dll"
mkdir -p "$RUN"

install() {
    local need=""
    for p in mono-complete mono-fastcgi-server4 nginx libgdiplus postgresql curl openssl; do
        dpkg -s "$p" > /dev/null 2>&1 || need="$need $p"
    done
    if [ -n "$need" ]; then
        apt-get update
        DEBIAN_FRONTEND=noninteractive apt-get install -y $need
    fi
    command -v azurite-blob > /dev/null || npm install -g azurite@3.35.0
}

build() {
    dotnet build "$WEB/Service.csproj" -nologo -v q
    dotnet build "$ROOT/stubs/Stubs.csproj" -nologo -v q
}

background() {
    local name=$1; shift
    nohup "$@" > "$RUN/$name.log" 2>&1 &
    echo $! > "$RUN/$name.pid"
}

wait_port() {
    for _ in $(seq 1 60); do
        (echo > "/dev/tcp/127.0.0.1/$1") 2> /dev/null && return 0
        sleep 1
    done
    echo "port $1 did not open" >&2; return 1
}

# Azurite 에 컨테이너를 만든다 (공유 키 서명; 계정과 키는 Azurite 의 기본값, Web.config 와 같다)
container() {
    local key="Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw=="
    local date; date=$(LC_ALL=C TZ=GMT date '+%a, %d %b %Y %H:%M:%S GMT')
    local sign; sign=$(printf 'PUT\n\n\n\n\n\n\n\n\n\n\n\nx-ms-date:%s\nx-ms-version:2018-03-28\n/devstoreaccount1/devstoreaccount1/%s\nrestype:container' "$date" "$1" \
        | openssl dgst -sha256 -mac HMAC -macopt "hexkey:$(echo -n "$key" | base64 -d | od -An -tx1 | tr -d ' \n')" -binary | base64 -w0)
    curl -s -o /dev/null -X PUT -H "x-ms-date: $date" -H "x-ms-version: 2018-03-28" -H "Content-Length: 0" \
        -H "Authorization: SharedKey devstoreaccount1:$sign" "http://127.0.0.1:10000/devstoreaccount1/$1?restype=container"
}

start() {
    install
    build
    stop > /dev/null 2>&1 || true

    # PostgreSQL : 대체 SQL Server 의 자료
    local cluster; cluster=$(pg_lsclusters -h | awk 'NR==1 {print $1 " " $2}')
    if [ -z "$cluster" ]; then pg_createcluster 15 main; cluster="15 main"; fi
    pg_ctlcluster $cluster start || true
    wait_port 5432
    su postgres -c "psql -tAc \"SELECT 1 FROM pg_roles WHERE rolname = 'econnet'\"" | grep -q 1 \
        || su postgres -c "psql -qc \"CREATE ROLE econnet LOGIN PASSWORD 'econnet'\""
    su postgres -c "psql -tAc \"SELECT 1 FROM pg_database WHERE datname = 'econnet'\"" | grep -q 1 \
        || su postgres -c "createdb -O econnet econnet"
    PGPASSWORD=econnet psql -h 127.0.0.1 -U econnet -d econnet -v ON_ERROR_STOP=1 -q -f "$ROOT/stubs/schema.sql"

    background tds $STUBS tds 1433 "$PG_CONN"
    background post $STUBS post 8090 "$ROOT/stubs/address.txt"
    background azurite azurite-blob --blobHost 127.0.0.1 --blobPort 10000 --location "$RUN/azurite" --loose --skipApiVersionCheck
    background fastcgi fastcgi-mono-server4 --applications "/:$WEB,/Service:$WEB" --socket=tcp:127.0.0.1:9000 --printlog

    cat > "$RUN/nginx.conf" <<CONF
worker_processes 1;
pid $RUN/nginx.pid;
error_log $RUN/nginx-error.log;
events { worker_connections 256; }
http {
    access_log off;
    client_max_body_size 200m;
    server {
        listen 80;
        root $WEB;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_param PATH_INFO "";
            fastcgi_read_timeout 300;
            fastcgi_pass 127.0.0.1:9000;
        }
    }
}
CONF
    [ -f /run/nginx.pid ] && nginx -s quit 2> /dev/null || true   # 패키지가 띄운 기본 nginx
    nginx -c "$RUN/nginx.conf"
    for port in 1433 8090 10000 9000 80; do wait_port $port; done
    container demo-share
    # 첫 요청에서 ASP.NET 이 페이지를 컴파일한다
    curl -s -o /dev/null --max-time 300 http://localhost/default.aspx
    curl -s -o /dev/null --max-time 300 http://localhost/Service/default.aspx
    echo "started: http://localhost/ (logs in $RUN)"
}

stop() {
    [ -f "$RUN/nginx.pid" ] && nginx -c "$RUN/nginx.conf" -s stop 2> /dev/null || true
    for name in fastcgi azurite post tds; do
        [ -f "$RUN/$name.pid" ] && kill "$(cat "$RUN/$name.pid")" 2> /dev/null || true
        rm -f "$RUN/$name.pid"
    done
    pkill -f fastcgi-mono-server4 2> /dev/null || true
    pg_lsclusters -h 2> /dev/null | awk '$4 == "online" {print $1 " " $2}' | while read -r cluster; do pg_ctlcluster $cluster stop; done
}

tests() {
    start
    PGPASSWORD=econnet psql -h 127.0.0.1 -U econnet -d econnet -v ON_ERROR_STOP=1 -q -f "$ROOT/tests/data.sql"
    dotnet build "$ROOT/tests/Service.Tests.csproj" -nologo -v q
    local rc=0
    mono "$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" "$ROOT/tests/bin/Service.Tests.dll" \
        | tee "$RUN/tests.log" || rc=$?
    sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\).*/\1 \2 \3/p' "$RUN/tests.log" \
        | awk '{print "xunit: " $1 - $2 - $3 " passed, " $2 + $3 " failed"}'
    return $rc
}

case "${1:-start}" in
    start) start ;;
    stop) stop ;;
    test) tests ;;
    *) echo "usage: run.sh start|test|stop" >&2; exit 2 ;;
esac
