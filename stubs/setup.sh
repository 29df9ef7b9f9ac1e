#!/usr/bin/env bash
# Sets up the stand-ins that MailPopup needs on this machine, and can be run again:
# - Gmail's IMAP server: Dovecot (stubs/dovecot.conf) on 127.0.0.1:993 with a certificate for
#   imap.gmail.com from a local CA that Mono trusts, and imap.gmail.com pointed at 127.0.0.1;
# - the update server: nginx (stubs/nginx.conf) serving stubs/work/www on https://localhost:8443;
# - the Windows profile's Run key, which Mono's registry lacks.
# Keys, certificates, logs and mail live in the git-ignored folder stubs/work; the servers' pid files
# live in /run/mailpopup, so that a run in any checkout stops the servers that another one started.
set -euo pipefail
cd "$(dirname "$0")"
work=$PWD/work

need=()
for package in mono-complete ca-certificates-mono xvfb xauth dovecot-imapd nginx-light openssl; do
  dpkg -s "$package" >/dev/null 2>&1 || need+=("$package")
done
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi

mkdir -p ~/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/run

mkdir -p "$work"
if [ ! -f "$work/imap.crt" ]; then
  # Each CA gets a name of its own, so Mono's store never confuses it with one made before.
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=MailPopup stand-in CA $(openssl rand -hex 8)" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
    -keyout "$work/ca.key" -out "$work/ca.crt" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=imap.gmail.com" -keyout "$work/imap.key" -out "$work/imap.csr" 2>/dev/null
  printf 'subjectAltName=DNS:imap.gmail.com,DNS:localhost\nextendedKeyUsage=serverAuth\n' > "$work/imap.ext"
  openssl x509 -req -in "$work/imap.csr" -CA "$work/ca.crt" -CAkey "$work/ca.key" -CAcreateserial -days 825 \
    -extfile "$work/imap.ext" -out "$work/imap.crt" 2>/dev/null
fi
cert-sync --quiet --user "$work/ca.crt"
grep -q '[[:space:]]imap\.gmail\.com$' /etc/hosts || echo '127.0.0.1 imap.gmail.com' >> /etc/hosts

# Dovecot's mail processes run as nobody, which must reach the mail folder.
install -d -o nobody -g nogroup "$work/mail"
mkdir -p "$work/www" "$work/nginx" /run/mailpopup
folder=$work
while ! runuser -u nobody -- test -x "$work/mail"; do chmod o+x "$folder"; folder=$(dirname "$folder"); done
# Writes a server's config from its template in stubs/ and (re)starts it: NAME PIDFILE LOG COMMAND...
serve() {
  local name=$1 pid=$2 log=$3
  shift 3
  sed "s|@WORK@|$work|g" "$name.conf" > "$work/$name.conf"
  if [ -f "$pid" ] && pkill -F "$pid" "$name" 2>/dev/null; then
    while [ -f "$pid" ]; do sleep 0.2; done
  fi
  "$@" </dev/null &>/dev/null || { echo "stubs/setup.sh: $name did not start; see $log" >&2; exit 1; }
}
serve dovecot /run/mailpopup/dovecot/master.pid "$work/dovecot.log" dovecot -c "$work/dovecot.conf"
serve nginx /run/mailpopup/nginx.pid "$work/nginx/error.log" nginx -c "$work/nginx.conf" -p "$work/nginx"
