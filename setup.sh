#!/bin/bash
# Installs what the build, the tests and the start need, and starts CUPS with the test printers
# Office, Photo and Label on file: devices (/var/spool/drarevik/NAME) when it is not running.
set -e
PACKAGES="mono-devel libgdiplus cups libcups2-dev poppler-utils gcc"
if ! dpkg -s $PACKAGES >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends $PACKAGES
fi
if ! grep -q '^FileDevice Yes' /etc/cups/cups-files.conf; then
    echo 'FileDevice Yes' >> /etc/cups/cups-files.conf
    pkill -x cupsd && sleep 1 || true                     # CUPS reads it only when it starts
fi
if ! lpstat -r 2>/dev/null | grep -q "is running"; then
    mkdir -p /run/cups
    cupsd
    for i in $(seq 50); do lpstat -r 2>/dev/null | grep -q "is running" && break; sleep 0.2; done
fi
mkdir -p /var/spool/drarevik
add() {
    lpstat -p "$1" >/dev/null 2>&1 || lpadmin -p "$1" -E -v "file:///var/spool/drarevik/$1" -m "drv:///sample.drv/$2" -D "$3"
}
add Office generic.ppd "Office laser"
add Photo deskjet.ppd ""
add Label intelbar.ppd ""
lpadmin -d Office
