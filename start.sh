#!/usr/bin/env bash
# Starts the desktop (bash start.sh [--background]) or, with "administrator" first, the administrator
# helper (bash start.sh administrator [--self-test]), building first when the build is missing or older
# than the sources. The desktop runs from stubs/, where the Windows PowerShell path resolves to its
# stand-in, on the current display or, when there is none, under Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
desktop=ForgeDeskDesktop/bin/Debug/net48/ForgeDeskDesktop.exe
administrator=ForgeDeskAdministrator/bin/Debug/net48/ForgeDeskAdministrator.exe
if [ ! -f "$desktop" ] || [ ! -f "$administrator" ] || [ -n "$(find */*.cs stubs -newer "$desktop" -type f)" ]; then
  bash build.sh > /dev/null
fi
if [ "${1:-}" = administrator ]; then
  shift
  exec mono "$administrator" "$@"
fi
cd stubs
if [ -n "${DISPLAY:-}" ]; then exec mono "../$desktop" "$@"; fi
exec xvfb-run -a -s "-screen 0 1920x1080x24" mono "../$desktop" "$@"
