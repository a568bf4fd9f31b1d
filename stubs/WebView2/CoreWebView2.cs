// Stand-in for the Core types of the Microsoft.Web.WebView2 package, whose renderer (the WebView2 runtime)
// exists for Windows only. Navigate fetches the page over HTTP and hands its text to the control; there
// is no script engine. Events that only a page's script or a click inside the page raises are declared
// and never raised.
using System;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core {
  public enum CoreWebView2PermissionKind { UnknownPermission, Microphone }
  public enum CoreWebView2PermissionState { Default, Allow, Deny }
  public enum CoreWebView2WebErrorStatus { Unknown, Timeout, CannotConnect, OperationCanceled }
  public enum CoreWebView2ProcessFailedKind { BrowserProcessExited }

  public class CoreWebView2Environment {
    /// <summary>
    /// Both folders are ignored and no runtime is started here. The real CreateAsync uses the user
    /// data folder and fails when no WebView2 runtime is installed.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder) {
      return Task.FromResult(new CoreWebView2Environment());
    }
  }

  /// <summary>
  /// Every setting starts false and nothing reads it here. In WebView2 these settings default to
  /// true and change how the page behaves.
  /// </summary>
  public class CoreWebView2Settings {
    public bool AreHostObjectsAllowed { get; set; }
    public bool IsWebMessageEnabled { get; set; }
    public bool AreDevToolsEnabled { get; set; }
    public bool AreBrowserAcceleratorKeysEnabled { get; set; }
    public bool IsZoomControlEnabled { get; set; }
    public bool IsStatusBarEnabled { get; set; }
    public bool IsBuiltInErrorPageEnabled { get; set; }
  }

  public class CoreWebView2PermissionRequestedEventArgs : EventArgs {
    public CoreWebView2PermissionKind PermissionKind { get; private set; }
    public string Uri { get; private set; }
    public CoreWebView2PermissionState State { get; set; }
    public bool Handled { get; set; }
  }

  public class CoreWebView2NavigationStartingEventArgs : EventArgs {
    internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
    public string Uri { get; private set; }
    public bool IsUserInitiated { get; private set; }
    public bool Cancel { get; set; }
  }

  public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
    public string Uri { get; private set; }
    public bool IsUserInitiated { get; private set; }
    public bool Handled { get; set; }
  }

  public class CoreWebView2LaunchingExternalUriSchemeEventArgs : EventArgs {
    public bool Cancel { get; set; }
  }

  public class CoreWebView2NavigationCompletedEventArgs : EventArgs {
    internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus status) {
      IsSuccess = isSuccess; WebErrorStatus = status;
    }
    public bool IsSuccess { get; private set; }
    public CoreWebView2WebErrorStatus WebErrorStatus { get; private set; }
  }

  public class CoreWebView2ProcessFailedEventArgs : EventArgs {
    public CoreWebView2ProcessFailedKind ProcessFailedKind { get; private set; }
  }

  public class CoreWebView2 {
    private readonly Control view;

    internal CoreWebView2(Control view) { this.view = view; Settings = new CoreWebView2Settings(); }

    public CoreWebView2Settings Settings { get; private set; }
#pragma warning disable 67 // raised only by a page's script or a click inside it
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> FrameNavigationStarting;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
    public event EventHandler<CoreWebView2LaunchingExternalUriSchemeEventArgs> LaunchingExternalUriScheme;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
    public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
#pragma warning restore 67

    public void Navigate(string uri) {
      SynchronizationContext ui = SynchronizationContext.Current;
      CoreWebView2NavigationStartingEventArgs starting = new CoreWebView2NavigationStartingEventArgs(uri);
      if (NavigationStarting != null) NavigationStarting(this, starting);
      if (starting.Cancel) { Complete(ui, null, CoreWebView2WebErrorStatus.OperationCanceled); return; }
      Task.Run(delegate {
        try {
          using (WebClient client = new WebClient { Encoding = Encoding.UTF8 })
            Complete(ui, client.DownloadString(uri), CoreWebView2WebErrorStatus.Unknown);
        } catch (WebException error) {
          Complete(ui, null, error.Status == WebExceptionStatus.ConnectFailure ? CoreWebView2WebErrorStatus.CannotConnect
            : error.Status == WebExceptionStatus.Timeout ? CoreWebView2WebErrorStatus.Timeout : CoreWebView2WebErrorStatus.Unknown);
        }
      });
    }

    private void Complete(SynchronizationContext ui, string page, CoreWebView2WebErrorStatus status) {
      ui.Post(delegate {
        // The control shows the page's text: its tags become line breaks.
        if (page != null) view.Text = WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(page, "<[^>]*>", "\n"), @"\s*\n\s*", "\n").Trim());
        if (NavigationCompleted != null) NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs(page != null, status));
      }, null);
    }

    /// <summary>
    /// No script runs here: every call gives the text "null". The real method runs the script in
    /// the page and returns its result as JSON.
    /// </summary>
    public Task<string> ExecuteScriptAsync(string javaScript) { return Task.FromResult("null"); }
  }
}
