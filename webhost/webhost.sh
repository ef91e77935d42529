#!/bin/bash
# Hosts a web service folder (Web.config beside bin/) as IIS would: fastcgi-mono-server4 behind nginx on 127.0.0.1.
#   webhost/webhost.sh start <service-folder> <port>   starts both, waits until the site answers
#   webhost/webhost.sh stop <port>                     stops both
# Logs and state: /tmp/webhost-<port>/ (fastcgi.log, nginx-error.log).
set -e
here=$(cd "$(dirname "$0")" && pwd)
cmd=$1
case "$cmd" in
start)
    site=$(cd "$2" && pwd); port=$3
    [ -f "$site/Web.config" ] && [ -d "$site/bin" ] || { echo "$site: no Web.config and bin/ (build it first)" >&2; exit 1; }
    state=/tmp/webhost-$port
    "$0" stop "$port" 2>/dev/null || true
    mkdir -p "$state"
    sed -e "s#@PORT@#$port#g" -e "s#@STATE@#$state#g" -e "s#@SITE@#$site#g" "$here/nginx.conf.in" > "$state/nginx.conf"
    # fastcgi on a free 127.0.0.1 port (nginx's workers run as another user than a root caller: no unix socket)
    # (below Linux's ephemeral range, where a client socket of the same number could hold the port)
    fport=$(( port % 10000 + 10000 ))
    while [ "$fport" = "$port" ] || (exec 3<>/dev/tcp/127.0.0.1/$fport) 2>/dev/null; do fport=$((fport + 1)); done
    sed -i "s#@FASTCGI@#127.0.0.1:$fport#" "$state/nginx.conf"
    MONO_IOMAP=all setsid fastcgi-mono-server4 --applications=/:"$site" --socket=tcp:127.0.0.1:$fport \
        --printlog --loglevels=Standard > "$state/fastcgi.log" 2>&1 < /dev/null &
    echo $! > "$state/fastcgi.pid"
    for i in $(seq 100); do (exec 3<>/dev/tcp/127.0.0.1/$fport) 2>/dev/null && break; sleep 0.1; done
    nginx -p "$state" -c "$state/nginx.conf" -e "$state/nginx-error.log"
    for i in $(seq 150); do
        code=$(curl -s -o /dev/null -w '%{http_code}' "http://127.0.0.1:$port/" || true)
        kill -0 "$(cat "$state/fastcgi.pid")" 2>/dev/null || break
        # then a path no MVC page takes, so that the OWIN start runs now, as IIS runs it at application start
        case "$code" in 000|502|503|504) sleep 0.2;; *) curl -s -o /dev/null "http://127.0.0.1:$port/webhost-start" || true
            echo "http://127.0.0.1:$port/ up ($site)"; exit 0;; esac
    done
    echo "http://127.0.0.1:$port/ did not answer; see $state" >&2; exit 1;;
stop)
    state=/tmp/webhost-$2
    [ -f "$state/nginx.pid" ] && kill "$(cat "$state/nginx.pid")" 2>/dev/null || true
    [ -f "$state/fastcgi.pid" ] && kill "$(cat "$state/fastcgi.pid")" 2>/dev/null || true
    rm -f "$state/nginx.pid" "$state/fastcgi.pid";;
*)
    echo "usage: $0 start <service-folder> <port> | stop <port>" >&2; exit 2;;
esac
