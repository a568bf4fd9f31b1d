# Stand-in for the installed backend's local server: serves the workspace page on 127.0.0.1:47321, with
# the thread query value when there is one, until it is stopped. Once it listens it records its own
# process id in the data folder (for the stop script) and in FORGEDESK_ADOPTION_FILE (for the desktop's
# service job), before it answers the first request.
$listener = [System.Net.HttpListener]::new()
$listener.Prefixes.Add('http://127.0.0.1:47321/')
$listener.Start()
Set-Content -Path (Join-Path $env:FORGEDESK_DATA_DIR 'workspace-server.pid') -Value $PID
if ($env:FORGEDESK_ADOPTION_FILE) { Add-Content -Path $env:FORGEDESK_ADOPTION_FILE -Value $PID }
while ($true) {
  $context = $listener.GetContext()
  $page = '<!DOCTYPE html><title>ForgeDesk</title><h1>ForgeDesk workspace</h1>'
  $thread = $context.Request.QueryString['thread']
  if ($thread) { $page += '<p>Thread: ' + [System.Net.WebUtility]::HtmlEncode($thread) + '</p>' }
  $bytes = [System.Text.Encoding]::UTF8.GetBytes($page)
  $context.Response.ContentType = 'text/html; charset=utf-8'
  $context.Response.OutputStream.Write($bytes, 0, $bytes.Length)
  $context.Response.Close()
}
