#!/bin/bash
# Stand-in for the CA: makes DER CRLs with the openssl command, as the CA would publish them.
# Usage: makecrls.sh DIR NAME:NEXTUPDATE... (NEXTUPDATE as YYYYMMDDHHMMSSZ, in UTC)
set -e
dir=$1; shift
mkdir -p "$dir/ca"
cd "$dir"
printf '[ca]\ndefault_ca=ca\n[ca]\ndatabase=ca/index.txt\ndefault_md=sha256\n' > ca/ca.cnf
: > ca/index.txt
openssl req -x509 -newkey rsa:2048 -nodes -keyout ca/ca.key -out ca/ca.pem \
    -subj "/CN=CRL Monitor Test CA" -days 3650 2>/dev/null
for crl in "$@"; do
    name=${crl%%:*}; next=${crl#*:}
    openssl ca -gencrl -config ca/ca.cnf -keyfile ca/ca.key -cert ca/ca.pem \
        -crl_nextupdate "$next" -out ca/crl.pem 2>/dev/null
    openssl crl -in ca/crl.pem -outform DER -out "$name"
done
