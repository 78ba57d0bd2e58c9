#!/bin/sh
# Stops the STAND-INS that stubs/start.sh started (control service, token server sshd, usbip.exe
# holders), each by the process id recorded at start, and removes the token server's temp folder.
STUBS=$(cd "$(dirname "$0")" && pwd)
RUN="$STUBS/.run"
for name in control sshd; do
  if [ -f "$RUN/$name.pid" ]; then kill "$(cat "$RUN/$name.pid")" 2>/dev/null; rm -f "$RUN/$name.pid"; fi
done
for file in "$RUN"/usbip/*.json; do
  [ -f "$file" ] || continue
  pid=$(sed -n 's/.*"pid": *\([0-9]*\).*/\1/p' "$file")
  [ -n "$pid" ] && kill "$pid" 2>/dev/null
  rm -f "$file"
done
if [ -f "$RUN/sshd.dir" ]; then
  dir=$(cat "$RUN/sshd.dir")
  case "$dir" in /tmp/dorrolix-sshd.*) rm -rf "$dir" ;; esac
  rm -f "$RUN/sshd.dir"
fi
rm -f "$RUN/env"
exit 0
