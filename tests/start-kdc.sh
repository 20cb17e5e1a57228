#!/usr/bin/env bash
# Starts MIT Kerberos' KDC on this machine for realm LOCALHOST, with the test user testuser
# (password Test-Passw0rd), and prints the folder that holds its database and krb5kdc.pid.
set -euo pipefail
kdc=$(mktemp -d)
printf '[realms]\n    LOCALHOST = {\n        database_name = %s/principal\n        key_stash_file = %s/stash\n    }\n' "$kdc" "$kdc" > "$kdc/kdc.conf"
export KRB5_KDC_PROFILE="$kdc/kdc.conf" KRB5_CONFIG="$kdc/kdc.conf"
kdb5_util create -s -r LOCALHOST -P "$(head -c 24 /dev/urandom | base64)" >/dev/null
kadmin.local -r LOCALHOST -q "addprinc -pw Test-Passw0rd testuser" >/dev/null 2>&1
krb5kdc -r LOCALHOST -P "$kdc/krb5kdc.pid"
echo "$kdc"
