using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace ForgeDeskDesktop {
  internal static class Program {
    // These paths are fields, not readonly, so that RemoteLifecycleTests can point them at its own
    // folder before it builds a window. The data folder never comes from an environment variable.
    internal static string DataPath = Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ForgeDesk");
    internal static string LogPath = Path.Combine(DataPath, "desktop.log");
    // The backend writes this flag file while remote access is on.
    internal static string RemoteEnabledPath = Path.Combine(DataPath, "remote-enabled");
    internal static ServiceJob CurrentServiceJob;
    internal static string ServiceJobName;
    private static readonly object logLock = new object();

    [STAThread]
    private static void Main(string[] args) {
      Directory.CreateDirectory(DataPath);
      Application.EnableVisualStyles();
      Application.Run(new MainWindow(Array.IndexOf(args, "--background") >= 0));
    }

    internal static void Log(string message) {
      // Logging never throws: StartBackend may run before the data folder exists.
      try {
        lock (logLock) File.AppendAllText(LogPath,
          DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + message + Environment.NewLine);
      } catch (Exception) { }
    }

    /// <summary>
    /// True only for addresses on the workspace's own origin, the one MainWindow loads.
    /// </summary>
    internal static bool IsHome(string uri) {
      Uri address;
      return Uri.TryCreate(uri, UriKind.Absolute, out address) && address.Scheme == Uri.UriSchemeHttp &&
        address.Host == "127.0.0.1" && address.Port == 47321;
    }

    /// <summary>
    /// True for http and https addresses of local servers, whose pages the workspace previews in frames.
    /// </summary>
    internal static bool IsPreview(string uri) {
      Uri address;
      return Uri.TryCreate(uri, UriKind.Absolute, out address) &&
        (address.Scheme == Uri.UriSchemeHttp || address.Scheme == Uri.UriSchemeHttps) &&
        (address.Host == "127.0.0.1" || address.Host == "localhost" || address.Host == "[::1]");
    }

    internal static void OpenLink(string uri) {
      Uri address;
      if (!Uri.TryCreate(uri, UriKind.Absolute, out address) ||
        (address.Scheme != Uri.UriSchemeHttp && address.Scheme != Uri.UriSchemeHttps)) return;
      try { using (Process.Start(new ProcessStartInfo(address.AbsoluteUri) { UseShellExecute = true })) { } }
      catch (Exception error) { Log("Could not open " + address.AbsoluteUri + " in the browser: " + error.Message); }
    }
  }
}
