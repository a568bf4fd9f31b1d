/*
 * Loads the assembly named by the first argument, uses reflection to point its static path fields
 * at this program's own folder, and then tests its main window type in four cases: remote close,
 * default close, remote background startup with a shutdown close, and background startup without
 * remote. Each case creates a hidden window through Window, starts a child copy of this executable
 * through Worker, then checks window, tray and process state through private members. The final
 * check counts lines in stopped.txt written over all the earlier cases, so the cases must run in
 * this order. The result goes to result.txt, and the exit code is 0 on pass or 1 on any exception.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

internal static class RemoteLifecycleTests {
  /// <summary>
  /// Non-public instance members; Field, Call and the window constructor lookup all use this.
  /// </summary>
  private const BindingFlags Instance = BindingFlags.Instance | BindingFlags.NonPublic;
  private const BindingFlags Static = BindingFlags.Static | BindingFlags.NonPublic;
  private static Type windowType;
  private static string root;
  private static string flag;

  /// <summary>
  /// GetField returns null for an unknown name, so a wrong name fails here with
  /// NullReferenceException.
  /// </summary>
  private static object Field(object value, string name) {
    return value.GetType().GetField(name, Instance).GetValue(value);
  }
  private static void Assert(bool condition, string description) {
    if (!condition) throw new Exception(description);
  }
  /// <summary>
  /// Exceptions thrown inside the target method arrive wrapped in TargetInvocationException.
  /// </summary>
  private static void Call(object value, string name, params object[] args) {
    value.GetType().GetMethod(name, Instance).Invoke(value, args);
  }
  /// <summary>
  /// The flag file is written or deleted before the window is constructed, and background is passed
  /// to a non-public constructor that takes one bool.
  /// </summary>
  private static Form Window(bool remote, bool background) {
    if (remote) File.WriteAllText(flag, "enabled"); else File.Delete(flag);
    Form window = (Form)Activator.CreateInstance(windowType, Instance, null, new object[] { background }, null);
    EventHandlerList events = (EventHandlerList)typeof(Component).GetProperty("Events", Instance).GetValue(window, null);
    // Removes all handlers stored under Form's static event keys whose names contain "shown", so
    // Show below does not run the window's Shown handlers.
    foreach (FieldInfo field in typeof(Form).GetFields(Static)) {
      if (field.Name.IndexOf("shown", StringComparison.OrdinalIgnoreCase) >= 0 && field.FieldType == typeof(object)) {
        object key = field.GetValue(null);
        events.RemoveHandler(key, events[key]);
      }
    }
    windowType.GetField("backgroundNoticeShown", Instance).SetValue(window, true);
    window.StartPosition = FormStartPosition.Manual;
    // Placing the window far off screen at zero opacity keeps it unseen while Visible still
    // becomes true.
    window.Location = new Point(-32000, -32000);
    window.Opacity = 0;
    window.Show();
    return window;
  }
  private static Process Worker(Form window) {
    // The child runs this executable in --worker mode, which sleeps 60 seconds, so it outlives
    // each case unless something ends it.
    Process worker = Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--worker") {
      UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden
    });
    // Gives the child to the window's serviceJob, so the tests can check whether closing the
    // window ends it.
    Call(Field(window, "serviceJob"), "AdoptProcess", worker);
    return worker;
  }
  private static void WaitFor(Func<bool> predicate, string description) {
    Stopwatch sw = Stopwatch.StartNew();
    // Polls for up to 7000 ms and pumps messages so close and dispose work on this STA thread can
    // proceed. The final Assert checks the predicate once more, so success at the deadline still
    // counts.
    while (!predicate() && sw.ElapsedMilliseconds < 7000) {
      Application.DoEvents();
      Thread.Sleep(20);
    }
    Assert(predicate(), description);
  }
  private static void StopFixture(Process worker) {
    // Kills the child only if it is still running, and always releases the handle.
    try { if (!worker.HasExited) worker.Kill(); } finally { worker.Dispose(); }
  }
  [STAThread]
  private static int Main(string[] args) {
    // Child mode: only the Worker call passes exactly this one argument.
    if (args.Length == 1 && args[0] == "--worker") {
      Thread.Sleep(60000);
      return 0;
    }
    root = AppDomain.CurrentDomain.BaseDirectory;
    try {
      Assembly assembly = Assembly.LoadFrom(args[0]);
      Type program = assembly.GetType("ForgeDeskDesktop.Program");
      program.GetField("DataPath", Static).SetValue(null, root);
      program.GetField("LogPath", Static).SetValue(null, Path.Combine(root, "desktop-test.log"));
      flag = Path.Combine(root, "remote-enabled");
      program.GetField("RemoteEnabledPath", Static).SetValue(null, flag);
      windowType = assembly.GetType("ForgeDeskDesktop.MainWindow");

      Form window = Window(true, false);
      try {
        Process worker = Worker(window);
        try {
          window.Close();
          // In remote mode, closing hides the window instead of disposing it.
          Assert(!window.IsDisposed && !window.Visible && !window.ShowInTaskbar, "Remote X must hide the window and remove its taskbar entry.");
          Assert(!worker.HasExited && !(bool)Field(window, "closing"), "Remote X must preserve owned processes without starting shutdown.");
          Assert(((NotifyIcon)Field(window, "trayIcon")).Visible, "A hidden remote window must retain its tray icon.");
          Assert(!File.Exists(Path.Combine(root, "app", "scripts", "stopped.txt")), "Remote X must not invoke the stop script.");

          Call(window, "FocusWindow");
          Assert(window.Visible && window.ShowInTaskbar, "Activation must restore a hidden window.");

          Call(window, "QuitWorkspace");
          WaitFor(delegate { return window.IsDisposed; }, "Explicit Quit must close the remote window.");
          WaitFor(delegate { return worker.HasExited; }, "Explicit Quit must release the owned service process.");
        } finally {
          StopFixture(worker);
        }
      } finally {
        if (window != null) window.Dispose();
      }

      // With the flag file deleted, closing must dispose the window and end the child.
      Form defaultWindow = Window(false, false);
      try {
        Process worker = Worker(defaultWindow);
        try {
          Assert(Field(defaultWindow, "trayIcon") == null, "Default mode must not add a tray icon.");
          defaultWindow.Close();
          WaitFor(delegate { return defaultWindow.IsDisposed; }, "Default X must close the window.");
          WaitFor(delegate { return worker.HasExited; }, "Default X must release the owned service process.");
        } finally { StopFixture(worker); }
      } finally {
        if (defaultWindow != null) defaultWindow.Dispose();
      }

      Form background = Window(true, true);
      try {
        // With remote and background both set, the window must start off the taskbar with a hide
        // pending.
        Assert((bool)Field(background, "hideWhenReady") && !background.ShowInTaskbar, "Remote background startup must remain off the taskbar while loading.");
        Call(background, "FocusWindow");
        Assert(!(bool)Field(background, "hideWhenReady"), "Activation during startup must cancel the pending hide.");

        Process worker = Worker(background);
        try {
          // Calls the closing handler directly with reason WindowsShutDown and Cancel false,
          // passing the window as sender.
          FormClosingEventArgs shutdown = new FormClosingEventArgs(CloseReason.WindowsShutDown, false);
          Call(background, "CloseWorkspace", new object[] { background, shutdown });
          Assert(!shutdown.Cancel && (bool)Field(background, "closeAllowed"), "Windows shutdown/logoff must not be canceled.");
          WaitFor(delegate { return worker.HasExited; }, "Windows shutdown must release the owned service process.");
        } finally { StopFixture(worker); }
      } finally { if (background != null) background.Dispose(); }

      Form normal = Window(false, true);
      try {
        Assert(!(bool)Field(normal, "hideWhenReady") && Field(normal, "trayIcon") == null, "Background without remote enabled must retain normal visible startup.");
      } finally { if (normal != null) normal.Dispose(); }

      // Expects exactly two lines: one from the default close and one from the explicit quit.
      Assert(File.ReadAllLines(Path.Combine(root, "app", "scripts", "stopped.txt")).Length == 2, "Only default X and explicit Quit may run graceful stop.");
      File.WriteAllText(Path.Combine(root, "result.txt"), "PASS: remote X preserves an owned child and tray access; activation restores the window; explicit Quit and default X stop owned processes; background startup and activation agree; shutdown/logoff exits immediately; no remote flag retains normal startup.");
      return 0;
    } catch (Exception exception) {
      File.WriteAllText(Path.Combine(root, "result.txt"), exception.ToString());
      return 1;
    }
  }
}
