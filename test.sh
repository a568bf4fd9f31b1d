#!/usr/bin/env bash
# The test command: installs what is missing and builds (build.sh), then runs every test program under
# Xvfb from stubs/, where the Windows PowerShell path resolves to its stand-in, prints each verdict and
# ends with "N passed, N failed".
set -uo pipefail
cd "$(dirname "$0")"
bash build.sh || exit 1
top=$PWD bin=bin/Debug/net48
desktop=$top/ForgeDeskDesktop/$bin/ForgeDeskDesktop.exe
passed=0 failed=0
run() { timeout 300 xvfb-run -a -s "-screen 0 1920x1080x24" mono "$@"; }
verdict() {
  if [ "$1" = 0 ]; then passed=$((passed + 1)); echo "PASS $2"; else failed=$((failed + 1)); echo "FAIL $2"; fi
}
cd stubs
check=$top/Check/$bin/verdict.txt remote=$top/RemoteLifecycleTests/$bin
rm -f "$check" "$remote/result.txt" "$remote/app/scripts/stopped.txt"
run "$top/Check/$bin/Check.exe" "$desktop" "$check"
verdict $? "Check: $(cat "$check" 2> /dev/null)"
run "$remote/RemoteLifecycleTests.exe" "$desktop"
verdict $? "RemoteLifecycleTests: $(cat "$remote/result.txt" 2> /dev/null)"
for test in workspace failure preferences address-rules administrator; do
  output=$(run "$top/JobTests/$bin/JobTests.exe" "$desktop" "$top/ForgeDeskAdministrator/$bin/ForgeDeskAdministrator.exe" "$test")
  verdict $? "JobTests $test: $output"
done
echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
