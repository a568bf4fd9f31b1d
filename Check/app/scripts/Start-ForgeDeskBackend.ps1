# Check's fixture for the start script: it leaves a long-lived child behind that inherits, and so keeps
# open, this script's redirected output, and exits 0 at once. StartBackend must not wait for the child.
Start-Process -FilePath pwsh -ArgumentList '-NoProfile -NonInteractive -Command Start-Sleep -Seconds 30' -NoNewWindow
exit 0
