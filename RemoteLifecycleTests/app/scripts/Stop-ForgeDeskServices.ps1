# RemoteLifecycleTests' fixture for the stop script: one line in stopped.txt beside it for each graceful stop.
Add-Content -Path (Join-Path $PSScriptRoot 'stopped.txt') -Value (Get-Date -Format o)
exit 0
