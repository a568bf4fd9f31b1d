using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ForgeDeskDesktop {
  internal sealed class MainWindow : Form {
    /// <summary>
    /// One hotkey id shared by RegisterHotKey, UnregisterHotKey and the WndProc match, so all three
    /// must keep using the same value.
    /// </summary>
    private const int VoiceHotkey = 0x5644;
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint key);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
    private readonly WebView2 browser;
    private readonly Panel startup;
    private readonly Label status;
    private readonly Button retry;
    private readonly ServiceJob serviceJob;
    /// <summary>
    /// Read once at construction; when false, trayIcon and trayMenu stay null and the close button
    /// really closes instead of hiding.
    /// </summary>
    private readonly bool remoteBackgroundEnabled;
    private readonly NotifyIcon trayIcon;
    private readonly ContextMenuStrip trayMenu;
    private DesktopNotifications notifications;
    /// <summary>
    /// Guards StartWorkspace against re-entry from Shown and the retry button; it is reset in a
    /// finally block.
    /// </summary>
    private bool starting;
    /// <summary>
    /// Set once shutdown begins; it stops new starts, focus requests and failure UI from reviving
    /// the window.
    /// </summary>
    private bool closing;
    /// <summary>
    /// Lets the second Close, issued by CloseWorkspace after the services stop, pass through
    /// without being cancelled again.
    /// </summary>
    private bool closeAllowed;
    /// <summary>
    /// Separates Quit from the tray menu, which must stop services, from the window's close button,
    /// which only hides when remote is enabled.
    /// </summary>
    private bool quitRequested;
    /// <summary>
    /// When true, the first successful page load hides the window to the tray without a balloon;
    /// FocusWindow clears it.
    /// </summary>
    private bool hideWhenReady;
    private bool backgroundNoticeShown;
    /// <summary>
    /// Browser zoom, restored from the ini file, clamped to 0.25..5 and written back by
    /// SaveWindowState.
    /// </summary>
    private double savedZoom = 1;
    private readonly string windowStatePath;

    /// <summary>
    /// Ordering matters: RestoreWindowState must set Bounds and savedZoom before the window is
    /// shown and the browser is configured.
    /// </summary>
    internal MainWindow(bool startInBackground) {
      windowStatePath = Path.Combine(Program.DataPath, "desktop-window.ini");
      Text = "ForgeDesk";
      Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
      StartPosition = FormStartPosition.CenterScreen;
      Size = new Size(1440, 940);
      MinimumSize = new Size(900, 640);
      BackColor = Color.FromArgb(18, 23, 30);
      AutoScaleMode = AutoScaleMode.Dpi;
      remoteBackgroundEnabled = File.Exists(Program.RemoteEnabledPath);
      // Starting in the background is honoured only with remote enabled, since the tray icon is
      // the only way back to a hidden window.
      hideWhenReady = startInBackground && remoteBackgroundEnabled;

      if (remoteBackgroundEnabled) {
        trayMenu = new ContextMenuStrip();
        trayMenu.Items.Add("Open ForgeDesk", null, delegate(object sender, EventArgs e) { FocusWindow(); });
        trayMenu.Items.Add(new ToolStripSeparator());
        trayMenu.Items.Add("Quit ForgeDesk", null, delegate(object sender, EventArgs e) { QuitWorkspace(); });
        trayIcon = new NotifyIcon();
        trayIcon.Icon = Icon; trayIcon.Text = "ForgeDesk";
        trayIcon.ContextMenuStrip = trayMenu; trayIcon.Visible = true;
        trayIcon.DoubleClick += delegate(object sender, EventArgs e) { FocusWindow(); };
      }
      // The window is still shown so that Shown fires and startup runs, but at zero opacity and
      // off the taskbar; HideForRemote later hides it properly and restores the opacity.
      if (hideWhenReady) { ShowInTaskbar = false; Opacity = 0; }

      serviceJob = new ServiceJob();
      // StartBackend and RunServiceScript are static and run on a thread-pool thread, so they read
      // the job through these static fields.
      Program.CurrentServiceJob = serviceJob;
      Program.ServiceJobName = serviceJob.Name;
      RestoreWindowState();

      // Hidden until the first successful navigation, so the startup panel is what the user sees
      // meanwhile.
      browser = new WebView2 {
        Dock = DockStyle.Fill, Visible = false, DefaultBackgroundColor = BackColor,
        AllowExternalDrop = false
      };
      Controls.Add(browser);

      startup = new Panel { Dock = DockStyle.Fill, BackColor = BackColor };
      TableLayoutPanel panel = new TableLayoutPanel {
        Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(70)
      };
      // The two 50 percent rows share the spare height equally, centring the fixed title, status
      // and button rows (1 to 3) vertically.
      panel.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
      panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 78));
      panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 180));
      panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
      panel.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
      Label title = new Label {
        Text = "ForgeDesk", Font = new Font("Segoe UI", 28, FontStyle.Bold),
        ForeColor = Color.White, Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleCenter
      };
      status = new Label {
        Text = "Starting your local workspace…", Font = new Font("Segoe UI", 12),
        ForeColor = Color.FromArgb(171, 189, 208), Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleCenter
      };
      retry = new Button {
        Text = "Try again", Font = new Font("Segoe UI", 11), AutoSize = true,
        Anchor = AnchorStyles.None, Visible = false, BackColor = Color.White
      };
      // Retry reuses the normal start path; the starting flag ignores clicks while a start is
      // running.
      retry.Click += async delegate(object sender, EventArgs e) { await StartWorkspace(); };
      panel.Controls.Add(title, 0, 1);
      panel.Controls.Add(status, 0, 2);
      panel.Controls.Add(retry, 0, 3);
      startup.Controls.Add(panel);
      Controls.Add(startup);

      // Starting after Shown ensures the window handle exists before the long async work begins.
      Shown += async delegate(object sender, EventArgs e) { await StartWorkspace(); };
      FormClosing += CloseWorkspace;
      FormClosed += delegate(object sender, FormClosedEventArgs e) {
        Program.Log("Window closed; ForgeDesk-owned service job released.");
      };
    }

    /// <summary>
    /// Also clears hideWhenReady so a later successful load does not hide the window again, and
    /// undoes the invisible-start settings.
    /// </summary>
    internal void FocusWindow() {
      if (closing || IsDisposed) return;
      hideWhenReady = false;
      Opacity = 1;
      ShowInTaskbar = true;
      if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
      Show(); Activate(); SetForegroundWindow(Handle);
    }

    /// <summary>
    /// Saves bounds before hiding so the saved geometry reflects the visible window; the balloon
    /// appears at most once per run and never on the automatic hide at startup.
    /// </summary>
    private void HideForRemote(bool notify = true) {
      SaveWindowState();
      hideWhenReady = false;
      Hide(); ShowInTaskbar = false; Opacity = 1;
      if (notify && !backgroundNoticeShown) {
        backgroundNoticeShown = true;
        trayIcon.ShowBalloonTip(6000, "ForgeDesk is still running",
          "Your phone can still connect. Use the tray icon to open ForgeDesk or quit and stop remote access.",
          ToolTipIcon.Info);
      }
      Program.Log(remoteBackgroundEnabled
        ? "Window hidden; ForgeDesk Remote and owned services remain available."
        : "Started in the tray; owned services remain available.");
    }

    internal void QuitWorkspace() {
      quitRequested = true;
      Close();
    }

    /// <summary>
    /// Runs the start script off the UI thread, sets up the browser on first use only, then
    /// navigates to the home page; failures show the retry panel unless the window is closing.
    /// </summary>
    private async Task StartWorkspace() {
      if (starting || closing) return;
      starting = true;
      retry.Visible = false;
      status.Text = "Starting your local workspace…\nThe first startup can take a few minutes.";
      startup.Visible = true;
      try {
        await Task.Run(StartBackend);
        // The start script can take minutes, so the window may have begun closing by the time it
        // returns.
        if (IsDisposed || closing) return;
        // Handlers are attached only when the core is first created; a retry reuses the existing
        // core and only navigates again.
        if (browser.CoreWebView2 == null) {
          // A null browser folder uses the installed runtime; the user data folder sits under
          // Program.DataPath.
          CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(
            null, Path.Combine(Program.DataPath, "WebView2"));
          await browser.EnsureCoreWebView2Async(environment);
          CoreWebView2 core = browser.CoreWebView2;
          core.Settings.AreHostObjectsAllowed = false;
          core.Settings.IsWebMessageEnabled = false;
          core.Settings.AreDevToolsEnabled = false;
          core.Settings.AreBrowserAcceleratorKeysEnabled = true;
          core.Settings.IsZoomControlEnabled = true;
          browser.ZoomFactor = savedZoom;
          // Keeps the remembered zoom within the same 0.25..5 range that RestoreWindowState
          // accepts.
          browser.ZoomFactorChanged += delegate(object sender, EventArgs e) {
            savedZoom = Math.Max(0.25, Math.Min(5, browser.ZoomFactor));
          };
          core.Settings.IsStatusBarEnabled = false;
          core.Settings.IsBuiltInErrorPageEnabled = false;
          // Only microphone requests from a home URI are allowed; every other permission is
          // denied, and Handled suppresses the browser's own prompt.
          core.PermissionRequested += delegate(object sender, CoreWebView2PermissionRequestedEventArgs e) {
            e.State = e.PermissionKind == CoreWebView2PermissionKind.Microphone && Program.IsHome(e.Uri)
              ? CoreWebView2PermissionState.Allow
              : CoreWebView2PermissionState.Deny;
            e.Handled = true;
          };
          // Top-level navigation may only reach home URIs; anything else is cancelled and, if the
          // user clicked it, passed to Program.OpenLink instead.
          core.NavigationStarting += delegate(object sender, CoreWebView2NavigationStartingEventArgs e) {
            if (Program.IsHome(e.Uri)) return;
            e.Cancel = true;
            if (e.IsUserInitiated) Program.OpenLink(e.Uri);
          };
          // Subframes may load only URIs that Program.IsPreview accepts.
          core.FrameNavigationStarting += delegate(object sender, CoreWebView2NavigationStartingEventArgs e) {
            if (!Program.IsPreview(e.Uri)) e.Cancel = true;
          };
          // No popup window is ever created; user-initiated requests are handed to
          // Program.OpenLink.
          core.NewWindowRequested += delegate(object sender, CoreWebView2NewWindowRequestedEventArgs e) {
            e.Handled = true;
            if (e.IsUserInitiated) Program.OpenLink(e.Uri);
          };
          core.LaunchingExternalUriScheme += delegate(object sender, CoreWebView2LaunchingExternalUriSchemeEventArgs e) {
            e.Cancel = true;
          };
          // On success the startup panel gives way to the browser, or the window hides for a
          // background start; a cancelled navigation is not reported as a failure.
          core.NavigationCompleted += delegate(object sender, CoreWebView2NavigationCompletedEventArgs e) {
            if (closing) return;
            if (e.IsSuccess) {
              startup.Visible = false;
              browser.Visible = true;
              if (hideWhenReady) HideForRemote(false);
              else if (Visible) browser.Focus();
              Program.Log("Workspace loaded in native window. AppUserModelID=ForgeDesk.Desktop");
            } else if (e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled) {
              ShowFailure(new Exception("The local workspace did not load: " + e.WebErrorStatus));
            }
          };
          // The browser is not recreated here, so the message asks the user to restart.
          core.ProcessFailed += delegate(object sender, CoreWebView2ProcessFailedEventArgs e) {
            ShowFailure(new Exception("The embedded browser stopped: " + e.ProcessFailedKind +
              ". Close and reopen ForgeDesk to recover."));
          };
        }
        // Navigates on every start, including retries after a failure.
        browser.CoreWebView2.Navigate("http://127.0.0.1:47321/");
        // Created once; clicking a notification focuses the window and opens the thread, e.g.
        // threadId "a b" gives "?thread=a%20b", while null or empty gives the bare home URL.
        if (notifications == null) {
          notifications = new DesktopNotifications(trayIcon,
            delegate(string threadId) {
              FocusWindow();
              if (browser.CoreWebView2 != null) browser.CoreWebView2.Navigate("http://127.0.0.1:47321/" +
                (string.IsNullOrEmpty(threadId) ? "" : "?thread=" + Uri.EscapeDataString(threadId)));
            });
        }
      } catch (Exception error) {
        if (!IsDisposed && !closing) ShowFailure(error);
      } finally {
        // Runs even on the early returns, so a later retry is never blocked.
        starting = false;
      }
    }

    /// <summary>
    /// Always logs, even while closing; the visible message includes the log path, and a window
    /// still hidden from a background start is brought up so the error is seen.
    /// </summary>
    private void ShowFailure(Exception error) {
      Program.Log(error.ToString());
      if (closing || IsDisposed) return;
      startup.Visible = true; startup.BringToFront();
      status.Text = "Your workspace could not start.\n\n" + error.Message + "\n\nDetails: " + Program.LogPath;
      retry.Visible = true;
      if (hideWhenReady) FocusWindow();
    }

    /// <summary>
    /// Allows up to 220 seconds and passes the job name; AdoptManifest runs only if the script
    /// exits with code 0, since RunServiceScript throws otherwise.
    /// </summary>
    private static void StartBackend() {
      RunServiceScript("Start-ForgeDeskBackend.ps1", 220000, Program.ServiceJobName);
      if (Program.CurrentServiceJob != null) Program.CurrentServiceJob.AdoptManifest();
    }

    /// <summary>
    /// Passes no job name, so the job and adoption variables are removed from the child's
    /// environment.
    /// </summary>
    private static void StopBackend() { RunServiceScript("Stop-ForgeDeskServices.ps1", 40000, null); }

    /// <summary>
    /// Runs a script from app/scripts beside the executable using the system Windows PowerShell by
    /// absolute path, captures its output, and throws on a missing script, a timeout or a nonzero
    /// exit code.
    /// </summary>
    private static void RunServiceScript(string scriptName, int timeoutMilliseconds, string jobName) {
      string root = AppDomain.CurrentDomain.BaseDirectory;
      string script = Path.Combine(root, "app", "scripts", scriptName);
      if (!File.Exists(script)) throw new FileNotFoundException(
        "The installed backend is missing. Run npm run setup from the ForgeDesk source folder.", script);
      string powershell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
        "System32", "WindowsPowerShell", "v1.0", "powershell.exe");
      ProcessStartInfo start = new ProcessStartInfo(powershell,
        "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + script + "\"") {
        WorkingDirectory = Path.Combine(root, "app"), UseShellExecute = false,
        CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
        RedirectStandardOutput = true, RedirectStandardError = true
      };
      // This value is trusted service configuration. In particular, never allow
      // an inherited or attacker-supplied environment variable to redirect the
      // durable owned-service database or session code.
      start.EnvironmentVariables["FORGEDESK_DATA_DIR"] = Program.DataPath;
      // ProcessStartInfo starts with a copy of this process's environment, so the variables are
      // removed explicitly when no job applies, keeping inherited values out of the script.
      if (!string.IsNullOrEmpty(jobName)) start.EnvironmentVariables["FORGEDESK_WINDOWS_JOB_NAME"] = jobName;
      else start.EnvironmentVariables.Remove("FORGEDESK_WINDOWS_JOB_NAME");
      if (!string.IsNullOrEmpty(jobName) && Program.CurrentServiceJob != null)
        start.EnvironmentVariables["FORGEDESK_ADOPTION_FILE"] = Program.CurrentServiceJob.AdoptionPath;
      else start.EnvironmentVariables.Remove("FORGEDESK_ADOPTION_FILE");
      using (Process current = Process.GetCurrentProcess()) {
        // Both values use the invariant culture; the start time is sent as UTC ticks.
        start.EnvironmentVariables["FORGEDESK_DESKTOP_PID"] = current.Id.ToString(CultureInfo.InvariantCulture);
        start.EnvironmentVariables["FORGEDESK_DESKTOP_STARTED"] = current.StartTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture);
      }
      // Output events arrive on pool threads, so both buffers share a lock; each stream stops
      // growing once it reaches 65536 characters, checked before each appended line.
      using (Process process = Process.Start(start)) {
        StringBuilder output = new StringBuilder();
        StringBuilder errors = new StringBuilder();
        object outputLock = new object();
        process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e) {
          if (e.Data != null) lock (outputLock) { if (output.Length < 65536) output.AppendLine(e.Data); }
        };
        process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e) {
          if (e.Data != null) lock (outputLock) { if (errors.Length < 65536) errors.AppendLine(e.Data); }
        };
        process.BeginOutputReadLine(); process.BeginErrorReadLine();
        try {
          // On timeout the script is killed and the message gives whole seconds, e.g. 220000 ms
          // becomes 220.
          if (!process.WaitForExit(timeoutMilliseconds)) {
            try { process.Kill(); } catch (InvalidOperationException) { }
            throw new TimeoutException(scriptName + " exceeded " + (timeoutMilliseconds / 1000) + " seconds. Check backend logs in " + Program.DataPath);
          }
          // WaitForExit with a timeout does not wait for the async readers, so this pause lets
          // trailing lines arrive before reading is cancelled.
          Thread.Sleep(150);
        } finally {
          try { process.CancelOutputRead(); } catch (InvalidOperationException) { }
          try { process.CancelErrorRead(); } catch (InvalidOperationException) { }
        }
        string outputText, errorText;
        lock (outputLock) { outputText = output.ToString().Trim(); errorText = errors.ToString().Trim(); }
        Program.Log(scriptName + " exited with code " + process.ExitCode + ".");
        if (outputText.Length > 0) Program.Log("Backend: " + outputText);
        if (errorText.Length > 0) Program.Log("Backend stderr: " + errorText);
        // The exception text prefers stderr and falls back to stdout.
        if (process.ExitCode != 0) {
          throw new Exception(scriptName + " failed (exit " + process.ExitCode + "). " +
            (errorText.Length > 0 ? errorText : outputText));
        }
      }
    }

    /// <summary>
    /// The first close is cancelled so services can stop asynchronously; the handler then sets
    /// closeAllowed and calls Close again, which passes through at the top.
    /// </summary>
    private async void CloseWorkspace(object sender, FormClosingEventArgs e) {
      if (closeAllowed) return;
      // During Windows shutdown the close cannot be delayed for the script, so only state and the
      // job are released and the close proceeds.
      if (e.CloseReason == CloseReason.WindowsShutDown) {
        closing = true; closeAllowed = true;
        SaveWindowState();
        serviceJob.Dispose();
        return;
      }
      e.Cancel = true;
      // Further close attempts while stopping are cancelled and ignored.
      if (closing) return;
      // Only the user's close button hides the window; Quit and other close reasons fall through
      // to a full stop.
      if (remoteBackgroundEnabled && !quitRequested && e.CloseReason == CloseReason.UserClosing) {
        HideForRemote(true);
        return;
      }
      closing = true;
      SaveWindowState();
      browser.Visible = false;
      startup.Visible = true; startup.BringToFront(); retry.Visible = false;
      status.Text = "Saving your work and stopping local services…";
      bool cleanShutdown = false;
      try {
        await Task.Run(StopBackend);
        cleanShutdown = true;
      } catch (Exception error) {
        Program.Log("Graceful close fallback: " + error);
      }
      // The job is released whether or not the graceful stop succeeded; after a failure the stop
      // script runs once more with a 20 second limit.
      serviceJob.Dispose();
      if (!cleanShutdown) {
        try { await Task.Run(delegate { RunServiceScript("Stop-ForgeDeskServices.ps1", 20000, null); }); }
        catch (Exception error) { Program.Log("Final owned-service cleanup: " + error); }
      }
      closeAllowed = true;
      Close();
    }

    /// <summary>
    /// Reads "x,y,width,height,state,zoom", e.g. "100,50,1200,800,maximized,1.25". Bounds apply
    /// only if they overlap some screen's working area by at least 200x100 and meet the minimum
    /// size; zoom is checked separately. A parse error abandons the rest of the file, and a missing
    /// file is not logged.
    /// </summary>
    private void RestoreWindowState() {
      try {
        string[] values = File.ReadAllText(windowStatePath).Trim().Split(',');
        if (values.Length != 6) return;
        Rectangle bounds = new Rectangle(
          int.Parse(values[0], CultureInfo.InvariantCulture), int.Parse(values[1], CultureInfo.InvariantCulture),
          int.Parse(values[2], CultureInfo.InvariantCulture), int.Parse(values[3], CultureInfo.InvariantCulture));
        bool visible = false;
        foreach (Screen screen in Screen.AllScreens) {
          Rectangle overlap = Rectangle.Intersect(screen.WorkingArea, bounds);
          if (overlap.Width >= 200 && overlap.Height >= 100) visible = true;
        }
        if (visible && bounds.Width >= MinimumSize.Width && bounds.Height >= MinimumSize.Height) {
          StartPosition = FormStartPosition.Manual; Bounds = bounds;
          if (values[4] == "maximized") WindowState = FormWindowState.Maximized;
        }
        double zoom;
        if (double.TryParse(values[5], NumberStyles.Float,
          CultureInfo.InvariantCulture, out zoom) && zoom >= 0.25 && zoom <= 5) savedZoom = zoom;
      } catch (Exception error) {
        if (!(error is FileNotFoundException)) Program.Log("Window preferences were reset: " + error.Message);
      }
    }

    private void SaveWindowState() {
      try {
        // RestoreBounds gives the normal-size rectangle when the window is maximized or minimized,
        // so restoring never yields a maximized-sized normal window.
        Rectangle bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        string values = string.Join(",", new String[] {
          bounds.X.ToString(CultureInfo.InvariantCulture), bounds.Y.ToString(CultureInfo.InvariantCulture),
          bounds.Width.ToString(CultureInfo.InvariantCulture), bounds.Height.ToString(CultureInfo.InvariantCulture),
          WindowState == FormWindowState.Maximized ? "maximized" : "normal",
          savedZoom.ToString(CultureInfo.InvariantCulture)
        });
        File.WriteAllText(windowStatePath, values);
      } catch (Exception error) { Program.Log("Could not save window preferences: " + error.Message); }
    }

    /// <summary>
    /// The tray objects are null when remote is disabled, hence the checks.
    /// </summary>
    protected override void Dispose(bool disposing) {
      if (disposing) {
        if (notifications != null) notifications.Dispose();
        if (trayIcon != null) trayIcon.Dispose(); if (trayMenu != null) trayMenu.Dispose();
        browser.Dispose(); serviceJob.Dispose();
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// Tries each shortcut in order and keeps the first that registers, with 0x4000 added to
    /// suppress auto-repeat. The chosen name, or empty text when none registered, is written to
    /// voice-hotkey.txt, and write errors are ignored.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e) {
      base.OnHandleCreated(e);
      string[] names = { "Ctrl+Alt+Space", "Ctrl+Shift+Space", "Ctrl+Alt+V" };
      uint[] modifiers = { 0x0003, 0x0006, 0x0003 };
      uint[] keys = { 0x20, 0x20, 0x56 };
      string registered = "";
      for (int index = 0; index < names.Length && registered.Length == 0; index++) {
        if (RegisterHotKey(Handle, VoiceHotkey, modifiers[index] | 0x4000, keys[index])) registered = names[index];
      }
      if (registered.Length == 0) Program.Log("Every voice shortcut is used by another app; use the microphone button instead.");
      else if (registered != names[0]) Program.Log("Ctrl+Alt+Space is used by another app; the voice shortcut is " + registered + ".");
      try { File.WriteAllText(Path.Combine(Program.DataPath, "voice-hotkey.txt"), registered); }
      catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Unregisters while the handle is still valid, before the base class destroys it.
    /// </summary>
    protected override void OnHandleDestroyed(EventArgs e) {
      UnregisterHotKey(Handle, VoiceHotkey); base.OnHandleDestroyed(e);
    }

    /// <summary>
    /// A hotkey message carrying this id focuses the window and raises a forgedesk-voice DOM event
    /// once the browser exists; the message still reaches the base WndProc.
    /// </summary>
    protected override void WndProc(ref Message m) {
      if (m.Msg == 0x0312 && m.WParam.ToInt32() == VoiceHotkey && browser.CoreWebView2 != null) {
        FocusWindow();
        browser.CoreWebView2.ExecuteScriptAsync("window.dispatchEvent(new CustomEvent('forgedesk-voice'))");
      }
      base.WndProc(ref m);
    }
  }
}
