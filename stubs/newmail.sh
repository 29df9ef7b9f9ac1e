#!/usr/bin/env bash
# Puts a new message into an address's mailbox on the IMAP stand-in (stubs/dovecot.conf), as if
# it had arrived at Gmail. Usage: stubs/newmail.sh ADDRESS [FROM] [SUBJECT]
set -euo pipefail
maildir=$(dirname "$0")/work/mail/${1,,}/Maildir
install -d -o nobody -g nogroup "${maildir%/Maildir}" "$maildir" "$maildir/new" "$maildir/cur" "$maildir/tmp"
file=$maildir/new/$(date +%s).$$_$RANDOM.mailpopup
printf 'From: %s\r\nTo: %s\r\nSubject: %s\r\nDate: %s\r\n\r\nHello.\r\n' \
  "${2:-Ann Lee <ann@example.com>}" "$1" "${3:-Hello from the stand-in}" "$(date -R)" > "$file"
chown nobody:nogroup "$file"
