#!/usr/bin/env bash
# Usage: [PORT=80] ./start.sh SITE
# Builds the page, puts it into the folder SITE and serves SITE at http://localhost:PORT/
# (nginx in front of mono-fastcgi-server4) until it is stopped, then ends both servers.
set -e
[ -d "$1" ] || { echo "usage: $0 SITE" >&2; exit 1; }
site=$(cd "$1" && pwd)
here=$(cd "$(dirname "$0")" && pwd)
port=${PORT:-80}
dotnet build "$here/src" -c Release --nologo -v q
mkdir -p "$site/sitecore/admin" "$site/bin"
cp "$here/src/SecurityCheck.aspx" "$site/sitecore/admin/"
cp "$here"/src/bin/Release/net48/{SecurityCheck,Sitecore.Kernel}.dll "$site/bin/"
run=$(mktemp -d)
cat > "$run/nginx.conf" <<EOF
pid $run/nginx.pid;
error_log $run/error.log;
events {}
http {
    access_log $run/access.log;
    server {
        listen 127.0.0.1:$port;
        root $site;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_pass 127.0.0.1:9000;
        }
    }
}
EOF
fastcgi-mono-server4 /applications=/:"$site" /socket=tcp:127.0.0.1:9000 &
mono=$!
nginx -p "$run" -c "$run/nginx.conf" -g 'daemon off;' &
web=$!
trap 'kill $mono $web 2>/dev/null; wait; rm -rf "$run"' EXIT
trap exit INT TERM
echo "Serving $site at http://localhost:$port/sitecore/admin/SecurityCheck.aspx"
wait -n
