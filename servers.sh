#!/bin/bash
# Runs a command with the servers that the program and the mail library talk to here, all on
# 127.0.0.1, and stops them when it ends: Debian's pyftpdlib (FTP, port 21, user "backup"),
# Debian's aiosmtpd (SMTP, port 25, into a Maildir) and the stand-in for the backup service's
# upload page (stubs/upload_page.py, port 8480), as stubs/local.e-cryptset names them.
# Their files are kept under $SERVERS_DIR (a new temporary folder unless set).
# Usage: ./servers.sh COMMAND [ARGUMENT...]
set -e
here=$(cd "$(dirname "$0")" && pwd)
export SERVERS_DIR=${SERVERS_DIR:-$(mktemp -d)}
mkdir -p "$SERVERS_DIR/ftp/incoming" "$SERVERS_DIR/slots"

/usr/bin/python3 -m pyftpdlib -i 127.0.0.1 -p 21 -w -d "$SERVERS_DIR/ftp" -u backup -P backup-password > "$SERVERS_DIR/ftp.log" 2>&1 &
pids=$!
/usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:25 -c aiosmtpd.handlers.Mailbox "$SERVERS_DIR/maildir" > "$SERVERS_DIR/smtp.log" 2>&1 &
pids="$pids $!"
/usr/bin/python3 "$here/stubs/upload_page.py" 8480 "$SERVERS_DIR/ftp/incoming" "$SERVERS_DIR/slots" > "$SERVERS_DIR/upload_page.log" 2>&1 &
pids="$pids $!"
trap 'kill $pids 2> /dev/null' EXIT

for port in 21 25 8480; do
	for try in $(seq 50); do
		(exec 3<> /dev/tcp/127.0.0.1/$port) 2> /dev/null && break
		sleep 0.2
	done
done

"$@"
