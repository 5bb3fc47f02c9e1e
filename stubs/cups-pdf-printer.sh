#!/usr/bin/env bash
# Stand-in for a printer: a CUPS queue named PDF, backed by cups-pdf, made the default, so
# Mono's print preview and Print have a printer (printed pages land as PDFs in ~/PDF).
# Needs root; no systemd. Safe to run again.
set -euo pipefail
if ! command -v cupsd >/dev/null || [ ! -e /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends cups cups-client cups-bsd printer-driver-cups-pdf
fi
if ! lpstat -r 2>/dev/null | grep -q "is running"; then
  /usr/sbin/cupsd
  for _ in $(seq 1 50); do lpstat -r 2>/dev/null | grep -q "is running" && break; sleep 0.2; done
fi
lpstat -p PDF >/dev/null 2>&1 || lpadmin -p PDF -E -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd
cupsenable PDF
cupsaccept PDF
lpadmin -d PDF
