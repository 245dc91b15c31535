#!/usr/bin/env bash
# Starts the site web/ on http://127.0.0.1:PORT/ (first argument, default 8080): nginx in front, with
# fastcgi-mono-server4 (Mono's ASP.NET) on PORT+1, and the central server stand-in on 127.0.0.1:3063.
# Sign-in stand-in: nginx auth_basic with the users of apps/*/Meta/users.xml, all with the password
# $OBNODEX_PASSWORD (default "demo"); the site gets the user name as REMOTE_USER. Ctrl+C stops all three.
# Run ./build.sh (or dotnet build ObnoDex.sln -c Release) first: it fills web/bin.
set -euo pipefail
cd "$(dirname "$0")"
port=${1:-8080}
export OBNODEX_ROOT=${OBNODEX_ROOT:-$PWD/apps}
run=$(mktemp -d)
chmod 755 "$run"   # nginx workers (nobody, when started by root) read the password file
trap 'kill $(jobs -p) 2>/dev/null; rm -rf "$run"' EXIT
trap 'exit 130' INT TERM
for users in "$OBNODEX_ROOT"/*/Meta/users.xml; do
  grep -o 'account="[^"]*"' "$users" | cut -d'"' -f2
done | sort -u | while read -r account; do
  echo "$account:$(openssl passwd -apr1 "${OBNODEX_PASSWORD:-demo}")"
done > "$run/htpasswd"
cat > "$run/nginx.conf" <<CONF
daemon off;
pid $run/nginx.pid;
error_log $run/error.log;
events {}
http {
  access_log off;
  client_body_temp_path $run/body;
  fastcgi_temp_path $run/fastcgi;
  proxy_temp_path $run/proxy;
  uwsgi_temp_path $run/uwsgi;
  scgi_temp_path $run/scgi;
  server {
    listen 127.0.0.1:$port;
    root $PWD/web;
    auth_basic "ObnoDex";
    auth_basic_user_file $run/htpasswd;
    location / {
      fastcgi_pass 127.0.0.1:$((port + 1));
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
    }
  }
}
CONF
mono stubs/CentralServer/bin/Release/net48/CentralServer.exe &
fastcgi-mono-server4 /applications=/:"$PWD/web" /socket=tcp:127.0.0.1:$((port + 1)) &
nginx -c "$run/nginx.conf" -p "$run" -e "$run/error.log" &
echo "ObnoDex: http://127.0.0.1:$port/ (OBNODEX_ROOT=$OBNODEX_ROOT)"
wait
