#!/usr/bin/env bash
# ./run.sh test : installs what the build and tests need, builds, and runs the tests.
# ./run.sh start: installs, builds, and runs the service on http://127.0.0.1:8080/Service.asmx
#                 until Ctrl-C.
# Both start the stand-ins (stubs/) and the SMTP sink first and stop them at the end; their output,
# the mails and the service's logs stay under .run/.
set -euo pipefail
cd "$(dirname "$0")"
ROOT=$PWD
SUDO=; [ "$(id -u)" = 0 ] || SUDO=sudo
$SUDO apt-get update -qq
$SUDO env DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete mono-fastcgi-server4 nginx-light python3-aiosmtpd >/dev/null
dotnet build src
dotnet build stubs

wait_for() {
    for i in $(seq 100); do (echo > /dev/tcp/127.0.0.1/$1) 2>/dev/null && return; sleep 0.2; done
    echo "nothing listens on port $1" >&2; exit 1
}

rm -rf .run && mkdir -p .run/tmp src/App_Data
PIDS=
trap 'kill $PIDS 2>/dev/null || true' EXIT
trap 'exit 130' INT TERM
dotnet stubs/bin/Debug/net10.0/Stubs.dll > .run/stubs.log 2>&1 &
PIDS="$PIDS $!"
# The SMTP sink takes lines longer than RFC 5321's 1000 characters, as common relays do: Mono's
# SmtpClient sends an HTML body of one long line as it is.
/usr/bin/python3 -c 'import sys, aiosmtpd.main, aiosmtpd.smtp; aiosmtpd.smtp.SMTP.line_length_limit = 1 << 20; sys.exit(aiosmtpd.main.main())' \
    -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox .run/mail > .run/smtp.log 2>&1 &
PIDS="$PIDS $!"
wait_for 14330; wait_for 8089; wait_for 2525

if [ "${1:-}" = test ]; then
    dotnet test tests
    exit
fi

fastcgi-mono-server4 --applications=/:"$ROOT/src" --socket=tcp:127.0.0.1:9000 > .run/fastcgi.log 2>&1 &
PIDS="$PIDS $!"
cat > .run/nginx.conf <<NGINX
pid $ROOT/.run/nginx.pid;
error_log $ROOT/.run/nginx-error.log;
events {}
http {
    access_log $ROOT/.run/nginx-access.log;
    client_body_temp_path $ROOT/.run/tmp;
    fastcgi_temp_path $ROOT/.run/tmp;
    server {
        listen 127.0.0.1:8080;
        root $ROOT/src;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_pass 127.0.0.1:9000;
        }
    }
}
NGINX
nginx -c "$ROOT/.run/nginx.conf" -g 'daemon off;' &
PIDS="$PIDS $!"
wait_for 9000; wait_for 8080
echo "TordaDor listens on http://127.0.0.1:8080/Service.asmx (WSDL: ?wsdl)."
echo "Stand-ins' output: .run/stubs.log; mails: .run/mail/new/; service log: src/App_Data/TordaDor.log."
echo "Ctrl-C stops it all."
wait
