#!/usr/bin/env bash
# Stand-in for the patch server (Globals.PatchServerURL): nginx serves a folder over HTTPS, with
# ranges, on 127.0.0.1:443 for the patch server's host, which /etc/hosts maps to this machine.
# Needs root: it trusts its own certificate and edits /etc/hosts.
#   patch-server.sh start                          make and trust the certificate, start nginx
#   patch-server.sh publish DIR PATCHER [REVISION] serve DIR as the patch, with its patch list, and
#                                                  patcher-release.json for the Patcher.exe PATCHER
#   patch-server.sh status JSON                    the answer at https://HOST/status.json
#   patch-server.sh stop                           end nginx by its pid
set -euo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
globals="$top/Patcher/Source_files/Globals.cs"
host=$(sed -n 's#.*PatchServerURL = "https://\([^/]*\)/.*#\1#p' "$globals")
list=$(sed -n 's#.*PatchlistName = "\([^"]*\)".*#\1#p' "$globals")
state=${PATCH_SERVER_DIR:-/tmp/patch-server}
www="$state/www"

case "${1:-}" in
start)
    mkdir -p "$www/patch" && chmod 755 "$state" "$www" "$www/patch"
    if [ ! -f "$state/cert.pem" ]; then
        openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=$host" -addext "subjectAltName=DNS:$host" \
            -keyout "$state/key.pem" -out "$state/cert.pem" 2>/dev/null
        # ca-certificates-mono hands the trusted certificate on to Mono's store.
        cp "$state/cert.pem" /usr/local/share/ca-certificates/patch-server-stand-in.crt
        update-ca-certificates >/dev/null
    fi
    grep -q "[[:space:]]$host\$" /etc/hosts || echo "127.0.0.1 $host" >> /etc/hosts
    cat > "$state/nginx.conf" <<CONF
pid $state/nginx.pid;
error_log $state/error.log;
events {}
http {
    # The log keeps the Range header, so that a resumed download can be seen in it.
    log_format ranges '\$request \$status \$http_range';
    access_log $state/access.log ranges;
    types { application/json json; }
    default_type application/octet-stream;
    server {
        listen 127.0.0.1:443 ssl;
        server_name $host;
        ssl_certificate $state/cert.pem;
        ssl_certificate_key $state/key.pem;
        root $www;
        # Files under slow/ come at 1 MB/s, so that a running download can be paused.
        location /patch/slow/ { limit_rate 1m; }
    }
}
CONF
    [ -f "$state/nginx.pid" ] && kill -0 "$(cat "$state/nginx.pid")" 2>/dev/null || nginx -c "$state/nginx.conf"
    ;;
publish)
    dir=$2 patcher=$3 revision=${4:-2026100703}
    rm -rf "$www/patch" && mkdir -p "$www/patch" && cp -r "$dir/." "$www/patch/"
    # The list is written before the patcher is added, so it names only the published files.
    (cd "$www/patch" && find . -type f | sed 's#^\./##' | sort | while read -r file; do
        echo "$file|$(sha256sum "$file" | cut -d' ' -f1)|$(stat -c %s "$file")"
    done) > "$state/list" && mv "$state/list" "$www/patch/$list"
    cp "$patcher" "$www/patch/Patcher.exe"
    printf '{"kind":"r2-patcher","protocol":1,"revision":%s,"file":"Patcher.exe","sha256":"%s","bytes":%s}\n' \
        "$revision" "$(sha256sum "$patcher" | cut -d' ' -f1)" "$(stat -c %s "$patcher")" > "$www/patch/patcher-release.json"
    chmod -R a+rX "$www"
    ;;
status)
    printf '%s\n' "$2" > "$www/status.json" && chmod a+r "$www/status.json"
    ;;
stop)
    [ -f "$state/nginx.pid" ] && kill "$(cat "$state/nginx.pid")" && rm -f "$state/nginx.pid"
    ;;
*)
    sed -n '2,10p' "$0" >&2; exit 2
    ;;
esac
