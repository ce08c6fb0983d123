#!/bin/bash
# TelvoZo: ./run.sh test | ./run.sh start
set -e
cd "$(dirname "$0")"
ROOT=$PWD
RUN=$ROOT/.run
PIDS=()

install() {
	local need=""
	for p in mono-devel mono-fastcgi-server4 nginx-light slapd chromium chromium-driver; do
		dpkg -s $p >/dev/null 2>&1 || need="$need $p"
	done
	if [ -n "$need" ]; then
		export DEBIAN_FRONTEND=noninteractive
		apt-get update && apt-get install -y $need
	fi
}

stop() {
	for p in "${PIDS[@]}"; do kill $p 2>/dev/null || true; done
}

serve() {
	rm -rf "$RUN"; mkdir -p "$RUN/ldap"
	trap stop EXIT
	# the Active Directory stand-in
	slapadd -f stubs/ActiveDirectory/slapd.conf -l stubs/ActiveDirectory/users.ldif
	slapd -f stubs/ActiveDirectory/slapd.conf -h ldap://127.0.0.1:10389/
	for i in $(seq 50); do [ -s "$RUN/slapd.pid" ] && break; sleep 0.2; done
	PIDS+=($(cat "$RUN/slapd.pid"))
	# the example page: Mono's FastCGI server behind nginx
	fastcgi-mono-server4 /applications=/:$ROOT/web/ /socket=tcp:127.0.0.1:9000 >"$RUN/fastcgi.log" 2>&1 &
	PIDS+=($!)
	cat >"$RUN/nginx.conf" <<CONF
daemon off;
pid $RUN/nginx.pid;
error_log $RUN/nginx-error.log;
events {}
http {
	access_log off;
	client_body_temp_path $RUN;
	fastcgi_temp_path $RUN;
	server {
		listen 127.0.0.1:8080;
		root $ROOT/web;
		location / {
			fastcgi_pass 127.0.0.1:9000;
			include /etc/nginx/fastcgi_params;
			fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
			fastcgi_param PATH_INFO "";
		}
	}
}
CONF
	nginx -c "$RUN/nginx.conf" -p "$RUN" &
	PIDS+=($!)
	for i in $(seq 120); do curl -s -o /dev/null http://127.0.0.1:8080/Default.aspx && return; sleep 1; done
	echo "the example page did not answer" >&2; return 1
}

case "$1" in
	test)
		install
		dotnet build src/TelvoZo.csproj -nologo
		serve
		dotnet test tests -nologo
		;;
	start)
		install
		dotnet build src/TelvoZo.csproj -nologo
		serve
		echo "TelvoZo: http://127.0.0.1:8080/ (Ctrl-C stops it)"
		trap 'exit 0' INT TERM
		wait
		;;
	*)
		echo "usage: $0 test|start" >&2; exit 2
		;;
esac
