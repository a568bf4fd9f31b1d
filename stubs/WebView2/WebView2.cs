// Stand-in for the WinForms control of the Microsoft.Web.WebView2 package, whose renderer (the WebView2
// runtime) exists for Windows only. It shows the text of the page that its CoreWebView2 last loaded.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms {
  public class WebView2 : Control {
    private double zoomFactor = 1;

    public CoreWebView2 CoreWebView2 { get; private set; }
    public Color DefaultBackgroundColor { get; set; }
    public bool AllowExternalDrop { get; set; }
    public event EventHandler ZoomFactorChanged;

    public double ZoomFactor {
      get { return zoomFactor; }
      set {
        if (value == zoomFactor) return;
        zoomFactor = value;
        Invalidate();
        if (ZoomFactorChanged != null) ZoomFactorChanged(this, EventArgs.Empty);
      }
    }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
      if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
      return Task.FromResult(true);
    }

    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }

    protected override void OnPaint(PaintEventArgs e) {
      e.Graphics.Clear(Color.White);
      using (Font font = new Font(Font.FontFamily, (float)(Font.Size * zoomFactor)))
        TextRenderer.DrawText(e.Graphics, Text, font, ClientRectangle, Color.Black, TextFormatFlags.WordBreak);
    }
  }
}
