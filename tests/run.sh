#!/usr/bin/env bash
# Installs what the tests need (Debian packages; run as root), starts the local servers, builds and
# runs the tests. Extra arguments go to dotnet test.
set -euo pipefail
cd "$(dirname "$0")/.."
packages="python3-pyftpdlib python3-openssl openssh-server openssh-client microsocks tinyproxy openssl"
if ! dpkg -s $packages >/dev/null 2>&1; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $packages >/dev/null
fi
bash tests/servers/start.sh
dotnet test RebexFtpComponent.sln "$@"
