#!/usr/bin/env bash
# Installs and starts all that the tests need, then builds and runs them: MIT Kerberos with the
# KDC of tests/start-kdc.sh, PowerShell as a dotnet tool in .tools, and the Docker
# stand-in stubs/docker on PATH.
set -euo pipefail
cd "$(dirname "$0")/.."

if ! command -v kinit >/dev/null || ! command -v krb5kdc >/dev/null || ! command -v kadmin.local >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y krb5-user krb5-kdc krb5-admin-server
fi
[ -x .tools/pwsh ] || dotnet tool install PowerShell --version 7.6.10 --tool-path .tools
export PATH="$PWD/.tools:$PWD/stubs:$PATH" POWERSHELL_TELEMETRY_OPTOUT=1

kdc=$(bash tests/start-kdc.sh)
trap 'kill "$(cat "$kdc/krb5kdc.pid")"; rm -rf "$kdc"' EXIT

# Redirected input, so that the tests' scripted console input is read in place of key presses.
dotnet test < /dev/null
