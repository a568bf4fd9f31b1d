# Stand-in for the installed backend's start script (this repository does not hold the backend): it starts
# the stand-in workspace server beside it, then exits 0 once the page answers on 127.0.0.1:47321, or 1 if
# it never does.
$server = Join-Path $PSScriptRoot 'ForgeDeskWorkspaceServer.ps1'
Start-Process -FilePath pwsh -ArgumentList '-NoProfile', '-NonInteractive', '-File', "`"$server`""
for ($attempt = 0; $attempt -lt 60; $attempt++) {
  try { Invoke-WebRequest -Uri 'http://127.0.0.1:47321/' -UseBasicParsing -TimeoutSec 2 | Out-Null; exit 0 }
  catch { Start-Sleep -Milliseconds 500 }
}
[Console]::Error.WriteLine('The workspace server did not answer on 127.0.0.1:47321.')
exit 1
