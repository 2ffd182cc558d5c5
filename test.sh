#!/usr/bin/env bash
# Installs what the build and tests need, builds, and runs the tests.
set -euo pipefail
cd "$(dirname "$0")"
SUDO=; [ "$(id -u)" = 0 ] || SUDO=sudo
$SUDO apt-get update -qq
$SUDO env DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete mono-fastcgi-server4 nginx-light python3-aiosmtpd >/dev/null
dotnet build src
dotnet test tests
