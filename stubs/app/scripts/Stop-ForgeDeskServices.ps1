# Stand-in for the installed backend's stop script: stops the workspace server recorded in the data folder
# and waits for it to end; exits 0 also when none runs.
$record = Join-Path $env:FORGEDESK_DATA_DIR 'workspace-server.pid'
if (Test-Path $record) {
  Get-Process -Id ([int](Get-Content $record)) -ErrorAction SilentlyContinue |
    Where-Object CommandLine -like '*ForgeDeskWorkspaceServer.ps1*' | Stop-Process -Force -PassThru | Wait-Process
  Remove-Item $record
}
exit 0
