#!/bin/bash
# Start command: runs CRLMonitor under Mono with its stand-ins, as App.config points at them:
# libcrypt32.so for crypt32.dll, CRLs made by makecrls.sh served by python3's http.server as the
# CA's site, and Debian's aiosmtpd as the SMTP server, which prints each mail it receives.
set -e
cd "$(dirname "$0")/.."
dotnet build -v q CRLMonitor/CRLMonitor.csproj
make -s -C stubs/crypt32
site=$(mktemp -d)
bash stubs/makecrls.sh "$site" soon.crl:$(date -u -d '+5 days' +%Y%m%d%H%M%SZ) \
    later.crl:$(date -u -d '+15 days' +%Y%m%d%H%M%SZ) expired.crl:$(date -u -d '-3 days' +%Y%m%d%H%M%SZ)
/usr/bin/python3 -m http.server 8088 --bind 127.0.0.1 --directory "$site" 2>/dev/null & web=$!
/usr/bin/python3 -u -m aiosmtpd -n -l 127.0.0.1:2525 > "$site/mail.txt" & smtp=$!
trap 'kill $web $smtp' EXIT
sleep 1
mkdir -p /tmp/crlpublish
LD_LIBRARY_PATH=$PWD/stubs/crypt32 MONO_IOMAP=all mono CRLMonitor/bin/Debug/net48/CRLMonitor.exe
echo "--- The SMTP stand-in received:"
cat "$site/mail.txt"
