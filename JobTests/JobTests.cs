/*
 * Loads the desktop assembly into this process, points Program's data, log and remote-flag paths
 * at a fresh temporary folder, and then runs the one named scenario. The scenarios cover
 * MainWindow, its tray notifications and quit, the address checks, and the administrator helper
 * run as a child process. Private members are reached by name through Field and Call, so renaming
 * one in the desktop fails only when the test runs. WaitFor pumps the WinForms message loop while
 * it polls, which lets window timers and posted callbacks run on this thread. The temporary folder
 * is deleted whatever the verdict.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

// Drives the built programs as they join their own classes: args are the desktop's exe, the
// administrator's exe and the name of one test. The exit code is the verdict.
internal static class JobTests {
  /// <summary>
  /// Both sets ask for NonPublic only, so a public member looked up by name is not found and Field
  /// or Call fails with a NullReferenceException.
  /// </summary>
  private const BindingFlags Instance = BindingFlags.Instance | BindingFlags.NonPublic;
  private const BindingFlags Static = BindingFlags.Static | BindingFlags.NonPublic;
  private const string Home = "http://127.0.0.1:47321/";
  /// <summary>
  /// These three are set in Main before any scenario runs, and every scenario relies on them.
  /// </summary>
  private static Type program;
  private static Type windowType;
  private static string data;

  private static object Field(object value, string name) {
    return value.GetType().GetField(name, Instance).GetValue(value);
  }
  /// <summary>
  /// A Type passed as value calls a static method with a null target; anything else is called on
  /// that instance. An exception thrown inside arrives wrapped in TargetInvocationException, which
  /// Main unwraps for its report.
  /// </summary>
  private static object Call(object value, string name, params object[] args) {
    return (value as Type ?? value.GetType()).GetMethod(name, Instance | Static).Invoke(value is Type ? null : value, args);
  }
  private static void Assert(bool condition, string description) {
    if (!condition) throw new Exception(description);
  }
  /// <summary>
  /// Polls every 20 ms for up to 30 seconds, pumping messages between checks. The final check after
  /// the loop gives the verdict, so a condition that turns true at the very end still passes.
  /// </summary>
  private static void WaitFor(Func<bool> predicate, string description) {
    Stopwatch sw = Stopwatch.StartNew();
    while (!predicate() && sw.ElapsedMilliseconds < 30000) {
      Application.DoEvents();
      Thread.Sleep(20);
    }
    Assert(predicate(), description);
  }
  private static string Log() {
    string log = Path.Combine(data, "desktop.log");
    return File.Exists(log) ? File.ReadAllText(log) : "";
  }
  /// <summary>
  /// Any WebException, including an HTTP error status, counts as not answering; other exceptions
  /// propagate and fail the test.
  /// </summary>
  private static bool Answers() {
    try { using (WebClient client = new WebClient()) client.DownloadString(Home); return true; }
    catch (WebException) { return false; }
  }
  /// <summary>
  /// The flag file is written or removed before MainWindow is built through its non-public
  /// constructor. File.Delete does not throw when the flag is already absent.
  /// </summary>
  private static Form Window(bool remote, bool background) {
    if (remote) File.WriteAllText(Path.Combine(data, "remote-enabled"), "enabled");
    else File.Delete(Path.Combine(data, "remote-enabled"));
    return (Form)Activator.CreateInstance(windowType, Instance, null, new object[] { background }, null);
  }

  // A background start with remote access loads the page hidden in the tray; the voice shortcut and a
  // notification bring it forward; Quit ends the server through the service job.
  private static void Workspace() {
    Form window = Window(true, true);
    try {
      window.Show();
      Control browser = (Control)Field(window, "browser");
      WaitFor(delegate { return Log().Contains("Workspace loaded in native window"); }, "The workspace page must load.");
      Assert(!window.Visible, "A background start with remote access must hide the window once the page loads.");
      Assert(File.ReadAllText(Path.Combine(data, "voice-hotkey.txt")) == "Ctrl+Alt+Space", "The first free voice shortcut must be recorded.");
      // 0x0312 is WM_HOTKEY. It is sent straight to WndProc with 0x5644 as wParam, as if the
      // shortcut had been pressed.
      Call(window, "WndProc", Message.Create(window.Handle, 0x0312, new IntPtr(0x5644), IntPtr.Zero));
      Assert(window.Visible && window.ShowInTaskbar, "The voice shortcut must bring the window forward.");
      Assert(browser.Visible && browser.Text.Contains("ForgeDesk workspace") && !((Control)Field(window, "startup")).Visible, "The page must replace the startup panel.");

      // Close must only hide the window to the tray, because the steps below still use the window
      // and its tray icon.
      window.Close();
      Directory.CreateDirectory(Path.Combine(data, "notifications"));
      File.WriteAllText(Path.Combine(data, "notifications", "1.json"), "{\"title\":\"Build finished\",\"message\":\"All checks passed\",\"threadId\":\"t 42\"}");
      NotifyIcon tray = (NotifyIcon)Field(window, "trayIcon");
      WaitFor(delegate { return tray.BalloonTipTitle == "Build finished" && tray.BalloonTipText == "All checks passed"; }, "A notification must show from the tray.");
      Assert(!window.Visible && Directory.GetFiles(Path.Combine(data, "notifications")).Length == 0, "A shown notification must be removed while the window stays in the tray.");
      // No real click is possible here, so NotifyIcon's non-public OnBalloonTipClicked is invoked
      // to raise the click.
      Call(tray, "OnBalloonTipClicked", EventArgs.Empty);
      WaitFor(delegate { return window.Visible && browser.Text.Contains("Thread: t 42"); }, "A notification's click must open its thread.");

      // Without its record the stop script finds nothing, so only the service job can end the server.
      File.Delete(Path.Combine(data, "workspace-server.pid"));
      Call(window, "QuitWorkspace");
      WaitFor(delegate { return window.IsDisposed; }, "Quit must close the window.");
      WaitFor(delegate { return !Answers(); }, "Quit must end the server that the start script listed.");
      Assert(Log().Contains("Stop-ForgeDeskServices.ps1 exited with code 0."), "Quit must run the stop script.");
    } finally { window.Dispose(); }
  }

  // A missing start script and a page that stops answering both show the failure screen; Try again
  // starts the workspace again.
  private static void Failure() {
    string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app", "scripts", "Start-ForgeDeskBackend.ps1");
    // The first start fails without the start script. The inner finally moves the script back
    // before any assertion, so a failed wait does not leave the installed scripts broken.
    File.Move(script, script + ".away");
    Form window = Window(false, false);
    try {
      Label status = (Label)Field(window, "status");
      Button retry = (Button)Field(window, "retry");
      try {
        window.Show();
        WaitFor(delegate { return retry.Visible; }, "A failed start must offer Try again.");
      } finally { File.Move(script + ".away", script); }
      Assert(status.Text.StartsWith("Your workspace could not start.") && status.Text.Contains("The installed backend is missing.") &&
        status.Text.Contains(Path.Combine(data, "desktop.log")), "The failure must show its reason and the log's path.");
      retry.PerformClick();
      WaitFor(delegate { return Log().Contains("Workspace loaded in native window"); }, "Try again must start the workspace again.");

      // Kills the server by the id the backend recorded. Navigating the still-open page to home
      // afterwards must take the failure path for a page that no longer loads.
      using (Process server = Process.GetProcessById(int.Parse(File.ReadAllText(Path.Combine(data, "workspace-server.pid")).Trim()))) server.Kill();
      WaitFor(delegate { return !Answers(); }, "The server must end.");
      Control browser = (Control)Field(window, "browser");
      object core = browser.GetType().GetProperty("CoreWebView2").GetValue(browser, null);
      core.GetType().GetMethod("Navigate").Invoke(core, new object[] { Home });
      WaitFor(delegate { return retry.Visible && status.Text.Contains("The local workspace did not load"); }, "A page that does not load must show the failure.");
    } finally { window.Dispose(); }
  }

  // Preferences are saved at close and restored at the next start; bad values give the defaults.
  private static void Preferences() {
    string ini = Path.Combine(data, "desktop-window.ini");
    // The fields are x, y, width, height, window state and zoom.
    File.WriteAllText(ini, "100,80,1000,700,normal,1.5");
    Form window = Window(false, false);
    Assert(window.StartPosition == FormStartPosition.Manual && window.Bounds == new Rectangle(100, 80, 1000, 700) &&
      (double)Field(window, "savedZoom") == 1.5, "Saved preferences must be restored.");
    window.Bounds = new Rectangle(120, 90, 1100, 750);
    // CloseWorkspace is invoked as a FormClosing handler with a shutdown reason, and it must save
    // the new bounds. The window is then disposed directly.
    Call(window, "CloseWorkspace", window, new FormClosingEventArgs(CloseReason.WindowsShutDown, false));
    window.Dispose();
    Assert(File.ReadAllText(ini) == "120,90,1100,750,normal,1.5", "Closing must save the window's preferences.");

    // Each line pairs with the zoom at the same index below. Too few fields and unparsable text
    // give zoom 1. The third line's bounds are refused but its zoom 2 is kept. The fourth line's
    // zoom of 9 gives 1.
    string[] bad = { "1,2,3", "a,b,c,d,e,f", "-9000,-9000,1000,700,maximized,2", "100,80,300,200,maximized,9" };
    double[] zoom = { 1, 1, 2, 1 };
    for (int index = 0; index < bad.Length; index++) {
      File.WriteAllText(ini, bad[index]);
      window = Window(false, false);
      Assert(window.StartPosition == FormStartPosition.CenterScreen && window.Size == new Size(1440, 940) &&
        window.WindowState == FormWindowState.Normal && (double)Field(window, "savedZoom") == zoom[index], "Bad preferences must fall back to the defaults: " + bad[index]);
      window.Dispose();
    }
    Assert(Log().Contains("Window preferences were reset"), "Unreadable preferences must be logged.");
  }

  // Only the home origin is home; frames may load only local http and https servers.
  private static void AddressRules() {
    foreach (string uri in new string[] { Home, Home + "?thread=7" })
      Assert((bool)Call(program, "IsHome", uri), uri + " must be home.");
    // IsHome needs the exact scheme, host and port, so https, localhost and port 47322 are all
    // refused.
    foreach (string uri in new string[] { "https://127.0.0.1:47321/", "http://localhost:47321/", "http://127.0.0.1:47322/", "/", "not an address" })
      Assert(!(bool)Call(program, "IsHome", uri), uri + " must not be home.");
    foreach (string uri in new string[] { "http://127.0.0.1:5173/", "https://localhost/app", "http://[::1]:8080/" })
      Assert((bool)Call(program, "IsPreview", uri), uri + " must be a preview.");
    foreach (string uri in new string[] { "http://example.com/", "ftp://127.0.0.1/", "file:///etc/passwd", "/preview" })
      Assert(!(bool)Call(program, "IsPreview", uri), uri + " must not be a preview.");
  }

  // The helper refuses a wrong session and answers each refused command with one line.
  private static void Administrator(string helperPath) {
    using (Process helper = Process.Start(new ProcessStartInfo(helperPath) {
      UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true })) {
      helper.StandardInput.WriteLine("secret");
      // The session differs from the secret only in case, and the comparison is case-sensitive.
      helper.StandardInput.WriteLine("{\"session\":\"secreT\",\"command\":{\"id\":\"a\",\"taskId\":\"t\",\"cwd\":\"/\"}}");
      helper.StandardInput.WriteLine("{\"session\":\"secret\",\"command\":{\"id\":\"b\",\"cwd\":\"/\"}}");
      helper.StandardInput.WriteLine("{\"session\":\"secret\",\"command\":{\"id\":\"c\",\"taskId\":\"t\",\"cwd\":\"tmp\"}}");
      // Closing input ends the helper's read loop, so it waits for its commands and exits.
      helper.StandardInput.Close();
      string output = helper.StandardOutput.ReadToEnd();
      Assert(helper.WaitForExit(10000) && helper.ExitCode == 0, "The helper must end with its input.");
      // Three answer lines, each ending in a newline, plus the empty piece after the last one make
      // four parts.
      Assert(output.Split('\n').Length == 4 &&
        output.Contains("{\"id\":\"a\",\"error\":\"The administrator session does not match.\"}") &&
        output.Contains("{\"id\":\"b\",\"error\":\"The administrator command must identify its task.\"}") &&
        output.Contains("{\"id\":\"c\",\"error\":\"The administrator working directory does not exist.\"}"), "Unexpected answers: " + output);
    }
  }

  [STAThread]
  private static int Main(string[] args) {
    // A new folder for each run keeps runs apart, and the finally deletes it recursively.
    data = Path.Combine(Path.GetTempPath(), "forgedesk-test-" + Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(data);
    try {
      Assembly assembly = Assembly.LoadFrom(args[0]);
      program = assembly.GetType("ForgeDeskDesktop.Program");
      windowType = assembly.GetType("ForgeDeskDesktop.MainWindow");
      // LogPath and RemoteEnabledPath were computed from the old DataPath when the type was
      // initialized, so each is reset on its own.
      program.GetField("DataPath", Static).SetValue(null, data);
      program.GetField("LogPath", Static).SetValue(null, Path.Combine(data, "desktop.log"));
      program.GetField("RemoteEnabledPath", Static).SetValue(null, Path.Combine(data, "remote-enabled"));
      if (args[2] == "workspace") Workspace();
      else if (args[2] == "failure") Failure();
      else if (args[2] == "preferences") Preferences();
      else if (args[2] == "address-rules") AddressRules();
      else if (args[2] == "administrator") Administrator(args[1]);
      else throw new ArgumentException("No test " + args[2] + ".");
      Console.WriteLine("PASS " + args[2]);
      return 0;
    } catch (Exception error) {
      // Failures from Call and Field arrive as TargetInvocationException, so the inner exception
      // is reported instead.
      Console.WriteLine("FAIL " + args[2] + ": " + (error is TargetInvocationException ? error.InnerException : error));
      return 1;
    } finally { Directory.Delete(data, true); }
  }
}
