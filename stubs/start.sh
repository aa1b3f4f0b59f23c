#!/bin/bash
# Starts the local stand-ins the add-in and its tests need: PostgreSQL, FTP (pyftpdlib), S3 (moto_server),
# the test certificate and the SMEV3 gateway / upload service replacement. With the argument "web" it also
# starts fastcgi-mono-server4 and nginx serving the add-in. Idempotent: a service whose port answers is left alone.
# State and logs: ${SMEV3_STATE:-/tmp/smev3-run}.
set -euo pipefail

STUBS="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
REPO="$(dirname "$STUBS")"
STATE="${SMEV3_STATE:-/tmp/smev3-run}"
mkdir -p "$STATE"
STATE="$(cd "$STATE" && pwd)"

PG_PORT=55432
FTP_PORT=2121
S3_PORT=5055
GATEWAY_PORT=7500
UPLOAD_PORT=7501
FASTCGI_PORT=9123
NGINX_PORT=8080

port_up() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }

# wait_port PORT NAME LOG: waits up to 30 s for the port, else fails naming the log
wait_port() {
	for _ in $(seq 1 60); do
		port_up "$1" && return 0
		sleep 0.5
	done
	echo "ERROR: $2 did not come up on 127.0.0.1:$1 within 30 s; see $3" >&2
	[ -f "$3" ] && tail -n 20 "$3" >&2
	exit 1
}

# start_bg LOG CMD...: runs a command detached from this script
start_bg() {
	local log="$1"; shift
	setsid nohup "$@" >"$log" 2>&1 </dev/null &
}

# PostgreSQL
PGBIN="$(dirname "$(readlink -f "$(command -v pg_ctl 2>/dev/null || ls -d /usr/lib/postgresql/*/bin/pg_ctl | sort -V | tail -n 1)")")"
if port_up $PG_PORT; then
	echo "postgres: already up on $PG_PORT"
else
	mkdir -p "$STATE/pgdata" "$STATE/pgsock"
	chown postgres:postgres "$STATE/pgdata" "$STATE/pgsock"
	chmod 700 "$STATE/pgdata"
	if [ ! -f "$STATE/pgdata/PG_VERSION" ]; then
		(cd / && runuser -u postgres -- "$PGBIN/initdb" -D "$STATE/pgdata" -U postgres -A trust -E UTF8) >"$STATE/initdb.log" 2>&1 \
			|| { echo "ERROR: initdb failed; see $STATE/initdb.log" >&2; exit 1; }
	fi
	touch "$STATE/postgres.log" && chown postgres:postgres "$STATE/postgres.log"
	(cd / && runuser -u postgres -- "$PGBIN/pg_ctl" -D "$STATE/pgdata" -l "$STATE/postgres.log" \
		-o "-p $PG_PORT -k $STATE/pgsock -c listen_addresses=127.0.0.1" start) >/dev/null
	wait_port $PG_PORT postgres "$STATE/postgres.log"
	echo "postgres: started on $PG_PORT (data $STATE/pgdata)"
fi
PSQL="$PGBIN/psql"; [ -x "$PSQL" ] || PSQL=psql
for _ in $(seq 1 30); do
	"$PSQL" -h 127.0.0.1 -p $PG_PORT -U postgres -d postgres -tAc "select 1" >/dev/null 2>&1 && break
	sleep 1
done
if [ "$("$PSQL" -h 127.0.0.1 -p $PG_PORT -U postgres -d postgres -tAc "select 1 from pg_database where datname = 'smev3'")" != "1" ]; then
	"$PSQL" -h 127.0.0.1 -p $PG_PORT -U postgres -d postgres -qc "create database smev3" >/dev/null
	echo "postgres: database smev3 created"
fi

# FTP
if port_up $FTP_PORT; then
	echo "ftp: already up on $FTP_PORT"
else
	mkdir -p "$STATE/ftp"
	start_bg "$STATE/ftp.log" /usr/bin/python3 -m pyftpdlib -i 127.0.0.1 -p $FTP_PORT -u smev -P smev -d "$STATE/ftp" -w
	wait_port $FTP_PORT ftp "$STATE/ftp.log"
	echo "ftp: started on $FTP_PORT (user smev, dir $STATE/ftp)"
fi

# S3
if port_up $S3_PORT; then
	echo "s3: already up on $S3_PORT"
else
	start_bg "$STATE/moto.log" moto_server -H 127.0.0.1 -p $S3_PORT
	wait_port $S3_PORT moto_server "$STATE/moto.log"
	echo "s3: started moto_server on $S3_PORT"
fi
if ! curl -sf -o /dev/null --noproxy '*' "http://127.0.0.1:$S3_PORT/smev3"; then
	curl -sf -o /dev/null --noproxy '*' -X PUT "http://127.0.0.1:$S3_PORT/smev3" \
		|| { echo "ERROR: could not create bucket smev3" >&2; exit 1; }
	echo "s3: bucket smev3 created"
fi

# Test certificate (serial 5E3C0001; certmgr lists the serial bytes reversed: 01003C5E)
CERTS="$(certmgr -list -c -m My 2>/dev/null || true)"
if grep -qiE "Serial Number: *(5E3C0001|01003C5E)" <<<"$CERTS"; then
	echo "certificate: CN=smev3-test already in LocalMachine/My"
else
	mkdir -p "$STATE/cert"
	(
		cd "$STATE/cert"
		openssl req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -days 3650 \
			-subj "/CN=smev3-test" -set_serial 0x5E3C0001
		openssl pkcs12 -export -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 \
			-inkey key.pem -in cert.pem -out cert.pfx -passout pass:smev3
		certmgr -add -c -m -p smev3 My cert.pfx
	) >"$STATE/cert.log" 2>&1 || { echo "ERROR: test certificate not installed; see $STATE/cert.log" >&2; exit 1; }
	echo "certificate: CN=smev3-test (serial 5E3C0001) installed into LocalMachine/My"
fi

# SMEV3 gateway and upload service replacement
if port_up $GATEWAY_PORT; then
	echo "gateway: already up on $GATEWAY_PORT"
else
	dotnet build "$STUBS/Smev3Gateway/Smev3Gateway.csproj" -c Release -nologo -v q >"$STATE/gateway-build.log" 2>&1 \
		|| { echo "ERROR: gateway build failed; see $STATE/gateway-build.log" >&2; grep -E "error" "$STATE/gateway-build.log" | sort -u >&2; exit 1; }
	start_bg "$STATE/gateway.log" mono "$STUBS/Smev3Gateway/bin/Smev3Gateway.exe" \
		--gateway "http://127.0.0.1:$GATEWAY_PORT/" --upload "http://127.0.0.1:$UPLOAD_PORT/UploadService/" \
		--ftp "ftp://127.0.0.1:$FTP_PORT" --ftp-user smev --ftp-password smev \
		--s3 "http://127.0.0.1:$S3_PORT" --s3-bucket smev3 --s3-login test --s3-password test \
		--storage "$STATE/upload"
	ok=
	for _ in $(seq 1 60); do
		if curl -sf -o /dev/null --noproxy '*' "http://127.0.0.1:$GATEWAY_PORT/smev/v1.2/ws?wsdl"; then ok=1; break; fi
		sleep 0.5
	done
	[ -n "$ok" ] || { echo "ERROR: gateway did not answer on 127.0.0.1:$GATEWAY_PORT within 30 s; see $STATE/gateway.log" >&2; tail -n 20 "$STATE/gateway.log" >&2; exit 1; }
	echo "gateway: started on $GATEWAY_PORT (SMEV3) and $UPLOAD_PORT (upload service), log $STATE/gateway.log"
fi

[ "${1:-}" = "web" ] || exit 0

# The program: fastcgi-mono-server4 serving the add-in, nginx in front of it
ADDIN="$REPO/src/Allabex/Smev3Consumer/Addin"
if port_up $FASTCGI_PORT; then
	echo "fastcgi: already up on $FASTCGI_PORT"
else
	for proj in "$ADDIN"/*.csproj; do
		[ -f "$proj" ] || continue
		dotnet build "$proj" -c Release -nologo -v q >"$STATE/addin-build.log" 2>&1 \
			|| { echo "ERROR: add-in build failed; see $STATE/addin-build.log" >&2; grep -E "error" "$STATE/addin-build.log" | sort -u >&2; exit 1; }
	done
	mkdir -p "$STATE/aspnet"
	(cd "$ADDIN" && start_bg "$STATE/fastcgi.log" \
		env TMPDIR="$STATE/aspnet" fastcgi-mono-server4 /applications=/:"$ADDIN" /socket=tcp:127.0.0.1:$FASTCGI_PORT)
	wait_port $FASTCGI_PORT fastcgi-mono-server4 "$STATE/fastcgi.log"
	echo "fastcgi: started fastcgi-mono-server4 on $FASTCGI_PORT serving $ADDIN"
fi

if port_up $NGINX_PORT; then
	echo "nginx: already up on $NGINX_PORT"
else
	mkdir -p "$STATE/nginx"
	cat >"$STATE/nginx.conf" <<EOF
worker_processes 1;
pid $STATE/nginx/nginx.pid;
error_log $STATE/nginx/error.log;
events { worker_connections 256; }
http {
	access_log $STATE/nginx/access.log;
	client_body_temp_path $STATE/nginx/body;
	fastcgi_temp_path $STATE/nginx/fastcgi;
	proxy_temp_path $STATE/nginx/proxy;
	scgi_temp_path $STATE/nginx/scgi;
	uwsgi_temp_path $STATE/nginx/uwsgi;
	client_max_body_size 100m;
	server {
		listen 127.0.0.1:$NGINX_PORT;
		root $ADDIN;
		location / {
			include /etc/nginx/fastcgi_params;
			fastcgi_param PATH_INFO "";
			fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
			fastcgi_pass 127.0.0.1:$FASTCGI_PORT;
		}
	}
}
EOF
	nginx -e "$STATE/nginx/error.log" -c "$STATE/nginx.conf" >"$STATE/nginx-start.log" 2>&1 \
		|| { echo "ERROR: nginx did not start; see $STATE/nginx-start.log" >&2; cat "$STATE/nginx-start.log" >&2; exit 1; }
	wait_port $NGINX_PORT nginx "$STATE/nginx/error.log"
	echo "nginx: started on $NGINX_PORT (config $STATE/nginx.conf)"
fi
