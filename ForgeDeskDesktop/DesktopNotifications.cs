using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ForgeDeskDesktop {
  /// <summary>
  /// The page cannot reach the desktop, so the backend hands it a notification as a JSON file
  /// {"title", "message", "threadId"} in the notifications folder of the data folder. Each one is shown
  /// from the tray icon and deleted; a click on it opens its thread.
  /// </summary>
  internal sealed class DesktopNotifications : IDisposable {
    private readonly NotifyIcon trayIcon;
    private readonly Action<string> openThread;
    private readonly Timer watcher;
    private readonly string folder = Path.Combine(Program.DataPath, "notifications");
    private bool balloonShown;
    private string balloonThreadId;

    internal DesktopNotifications(NotifyIcon trayIcon, Action<string> openThread) {
      this.trayIcon = trayIcon;
      this.openThread = openThread;
      // Without a tray icon (remote access off) there is nowhere to show a notification.
      if (trayIcon == null) return;
      trayIcon.BalloonTipClicked += BalloonClicked;
      trayIcon.BalloonTipClosed += BalloonClosed;
      // The timer ticks on the UI thread, where the tray icon lives; one notification is shown a tick.
      watcher = new Timer { Interval = 1000 };
      watcher.Tick += delegate(object sender, EventArgs e) { ShowNext(); };
      watcher.Start();
    }

    private void ShowNext() {
      string file, text;
      // A file that is still being written is locked; it is read again at the next tick.
      try {
        Directory.CreateDirectory(folder);
        string[] files = Directory.GetFiles(folder, "*.json");
        if (files.Length == 0) return;
        Array.Sort(files, StringComparer.Ordinal);
        file = files[0];
        text = File.ReadAllText(file);
        File.Delete(file);
      } catch (IOException) { return; } catch (UnauthorizedAccessException) { return; }
      try {
        Dictionary<string, object> values = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
        object threadId;
        values.TryGetValue("threadId", out threadId);
        string title = values["title"] as string, message = values["message"] as string;
        if (string.IsNullOrEmpty(title) || string.IsNullOrEmpty(message) || (threadId != null && !(threadId is string)))
          throw new FormatException("a notification needs a title, a message and a text threadId.");
        trayIcon.BalloonTipTitle = title;
        trayIcon.BalloonTipText = message;
        trayIcon.BalloonTipIcon = ToolTipIcon.Info;
        trayIcon.ShowBalloonTip(10000);
        balloonShown = true;
        balloonThreadId = (string)threadId;
      } catch (Exception error) {
        Program.Log("Notification " + Path.GetFileName(file) + " was dropped: " + error.Message);
      }
    }

    private void BalloonClicked(object sender, EventArgs e) { if (balloonShown) openThread(balloonThreadId); }

    private void BalloonClosed(object sender, EventArgs e) { balloonShown = false; }

    public void Dispose() {
      if (watcher == null) return;
      watcher.Dispose();
      trayIcon.BalloonTipClicked -= BalloonClicked;
      trayIcon.BalloonTipClosed -= BalloonClosed;
    }
  }
}
