#!/usr/bin/env bash
# Printer stand-in: installs Debian's CUPS with cups-pdf, starts cupsd and adds the
# queues "Receipt" and "Kitchen" (the program's default printer names); each prints
# a PDF file under ~/PDF. No printer code of the program is replaced.
set -euo pipefail
if ! command -v cupsd >/dev/null 2>&1 || [ ! -e /usr/lib/cups/backend/cups-pdf ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq cups printer-driver-cups-pdf >/dev/null
fi
if ! lpstat -r 2>/dev/null | grep -q "is running"; then
    cupsd
    for _ in $(seq 1 50); do lpstat -r 2>/dev/null | grep -q "is running" && break; sleep 0.2; done
fi
# Number each PDF by its job id, so one job's file never replaces another's.
sed -i 's/^#\?Label .*/Label 1/' /etc/cups/cups-pdf.conf
ppd=$(ls /usr/share/ppd/cups-pdf/*.ppd 2>/dev/null | head -n 1)
for queue in Receipt Kitchen; do
    lpstat -p "$queue" >/dev/null 2>&1 || lpadmin -p "$queue" -E -v cups-pdf:/ ${ppd:+-P "$ppd"}
done
lpstat -p
