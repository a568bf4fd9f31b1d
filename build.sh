#!/usr/bin/env bash
# Installs what the build, the tests and the programs need on this machine (Debian: Mono, Xvfb and xauth;
# PowerShell 7 as a .NET tool), then builds every part. test.sh and start.sh run it.
set -euo pipefail
cd "$(dirname "$0")"
packages="mono-devel libmono-system-windows-forms4.0-cil libmono-system-web-extensions4.0-cil xvfb xauth"
if ! dpkg -s $packages > /dev/null 2>&1; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y $packages
fi
command -v pwsh > /dev/null || [ -x "$HOME/.dotnet/tools/pwsh" ] || dotnet tool install --global PowerShell --version 7.6.10
for part in ForgeDeskDesktop ForgeDeskAdministrator Check RemoteLifecycleTests JobTests; do
  dotnet build "$part" -nologo -v q
done
