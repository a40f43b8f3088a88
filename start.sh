#!/usr/bin/env bash
# Builds the blog and starts it: fastcgi-mono-server4 (MONO_IOMAP=all) behind nginx on 127.0.0.1.
# Usage: ./start.sh [PORT] [DIR]   PORT defaults to 8080 (mono listens on PORT+1), DIR to .run/www.
# DIR is a working copy of 002_webui/www, made when it is absent; the processes' ids are in DIR/mono.pid and DIR/nginx.pid.
set -e
cd "$(dirname "$0")"
PORT=${1:-${PORT:-8080}}
DIR=${2:-.run/www}
FCGI_PORT=$((PORT + 1))

dotnet build 002_webui/src/ObdeDex.Blog.csproj -c Release -nologo -v q -o .run/bin >&2
if [ ! -f "$DIR/web.config" ]; then
	mkdir -p "$DIR"
	cp -r 002_webui/www/. "$DIR/"
fi
DIR=$(cd "$DIR" && pwd)
mkdir -p "$DIR/bin" "$DIR/topic" "$DIR/collection" "$DIR/album/comment" "$DIR/photo" "$DIR/nginx"
cp .run/bin/ObdeDex.*.dll "$DIR/bin/"
[ -f "$DIR/App_Data/blog.db" ] || sqlite3 "$DIR/App_Data/blog.db" < "$DIR/App_Data/schema.sql" >/dev/null
sed -i "s#<host>.*</host>#<host>http://127.0.0.1:$PORT/</host>#" "$DIR/host.xml"
chmod 777 "$DIR/nginx"

cat > "$DIR/nginx/nginx.conf" <<CONF
worker_processes 1;
pid $DIR/nginx.pid;
error_log $DIR/nginx/error.log;
events { worker_connections 256; }
http {
	access_log off;
	client_max_body_size 20m;
	client_body_temp_path $DIR/nginx/body;
	fastcgi_temp_path $DIR/nginx/fastcgi;
	proxy_temp_path $DIR/nginx/proxy;
	uwsgi_temp_path $DIR/nginx/uwsgi;
	scgi_temp_path $DIR/nginx/scgi;
	server {
		listen 127.0.0.1:$PORT;
		root $DIR;
		location / {
			include /etc/nginx/fastcgi_params;
			fastcgi_param PATH_INFO "";
			fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
			fastcgi_pass 127.0.0.1:$FCGI_PORT;
		}
	}
}
CONF

MONO_IOMAP=all nohup fastcgi-mono-server4 /applications=/:"$DIR" /socket=tcp:127.0.0.1:$FCGI_PORT > "$DIR/mono.log" 2>&1 &
echo $! > "$DIR/mono.pid"
nginx -c "$DIR/nginx/nginx.conf" -p "$DIR/nginx" 2> "$DIR/nginx/start.log"

for i in $(seq 1 120); do
	if curl -sf -o /dev/null "http://127.0.0.1:$PORT/host.xml"; then
		echo "X3BLOG runs at http://127.0.0.1:$PORT/ from $DIR"
		exit 0
	fi
	sleep 1
done
echo "the site did not answer; see $DIR/mono.log" >&2
exit 1
