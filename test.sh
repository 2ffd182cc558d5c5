#!/usr/bin/env bash
# Installs what the build and tests need, builds, starts the stand-ins (stubs/) and the SMTP sink,
# runs the tests, and stops them again. Their output and the mails stay under .run/.
set -euo pipefail
cd "$(dirname "$0")"
SUDO=; [ "$(id -u)" = 0 ] || SUDO=sudo
$SUDO apt-get update -qq
$SUDO env DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete mono-fastcgi-server4 nginx-light python3-aiosmtpd >/dev/null
dotnet build src
dotnet build stubs
dotnet build tests

rm -rf .run && mkdir -p .run
dotnet stubs/bin/Debug/net10.0/Stubs.dll > .run/stubs.log 2>&1 &
STUBS=$!
/usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox .run/mail > .run/smtp.log 2>&1 &
SMTP=$!
trap 'kill $STUBS $SMTP 2>/dev/null || true' EXIT
for port in 14330 8089 2525; do
    for i in $(seq 50); do (echo > /dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.2; done
done

dotnet test tests --no-build
