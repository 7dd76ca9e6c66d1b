#!/usr/bin/env bash
# Host setup for the agent on Debian, run as root; safe to run again.
# Mono runs the net48 build, Xvfb gives Windows Forms a display, CUPS with cups-pdf gives it two
# virtual printers, and SANE's test backend gives it two virtual scanners.
set -euo pipefail
packages="mono-devel libmono-system-management4.0-cil libmono-system-web-extensions4.0-cil libmono-system-windows-forms4.0-cil xvfb xauth cups cups-client printer-driver-cups-pdf sane-utils"
if ! dpkg -s $packages >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends $packages
fi
# A cupsd that is still ending (say, from a stopped session) counts as absent: wait it out, then start one.
for i in $(seq 100); do
    [ "$(lpstat -r 2>/dev/null)" = "scheduler is running" ] && break
    pgrep -x cupsd >/dev/null || cupsd
    sleep 0.2
done
for queue in Office_PDF Front_Desk; do
    lpstat -p "$queue" >/dev/null 2>&1 || lpadmin -p "$queue" -E -v cups-pdf:/ -m lsb/usr/cups-pdf/CUPS-PDF_opt.ppd
done
lpadmin -d Office_PDF
sed -i 's/^#\s*test$/test/' /etc/sane.d/dll.conf
