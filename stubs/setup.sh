#!/usr/bin/env bash
# Stand-in setup for Linux: the installed printers are CUPS queues, the Windows spooler is
# libwinspool.drv.so built from winspool.c. Installs nothing: needs Debian's cups, libcups2-dev
# and gcc. Starts cupsd when it is not running, adds the queues Termica80 and Cozinha when
# missing, builds the spooler stand-in, then runs the given command with LD_LIBRARY_PATH and
# WINSPOOL_STUB_DIR (default: stubs/spool) set.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)

running() { [ "$(lpstat -r 2>/dev/null)" = "scheduler is running" ]; }
# The queues print to file:/dev/null, which cupsd accepts only with FileDevice on; a cupsd that
# runs without it is restarted.
if ! grep -q '^FileDevice Yes' /etc/cups/cups-files.conf; then
  echo 'FileDevice Yes' >> /etc/cups/cups-files.conf
  pkill -x cupsd && sleep 1 || true
fi
if ! running; then
  cupsd
  for _ in $(seq 50); do running && break; sleep 0.1; done
fi
for queue in Termica80 Cozinha; do
  lpstat -p "$queue" >/dev/null 2>&1 || lpadmin -p "$queue" -E -v file:/dev/null
done

mkdir -p "$here/build"
gcc -shared -fPIC -O2 -o "$here/build/libwinspool.drv.so" "$here/winspool.c" -lcups

export WINSPOOL_STUB_DIR=${WINSPOOL_STUB_DIR:-$here/spool}
mkdir -p "$WINSPOOL_STUB_DIR"
export LD_LIBRARY_PATH="$here/build${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
[ $# -eq 0 ] || exec "$@"
