// Stand-in for the WebView2 control (Microsoft.Web.WebView2.WinForms) off Windows: paints what
// headless Chromium renders and passes on clicks, the wheel and typed text. Only the members that
// ZapretWindow uses.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms {
  public class WebView2 : Control {
    static readonly Dictionary<Keys, string> EditKeys = new Dictionary<Keys, string> {
      { Keys.Back, "Backspace" }, { Keys.Delete, "Delete" }, { Keys.Left, "ArrowLeft" }, { Keys.Right, "ArrowRight" },
      { Keys.Up, "ArrowUp" }, { Keys.Down, "ArrowDown" }, { Keys.Home, "Home" }, { Keys.End, "End" }, { Keys.Tab, "Tab" },
      { Keys.Enter, "Enter" } };
    Image frame;

    public WebView2() {
      SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.Selectable, true);
    }

    public CoreWebView2 CoreWebView2 { get; private set; }
    public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }

    /// <summary>
    /// A null environment fails here, while WebView2 creates a default environment when none is
    /// given.
    /// </summary>
    public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
      if (CoreWebView2 != null) return;
      CoreWebView2 = await CoreWebView2.StartAsync(environment, ClientSize, bytes => { if (!IsDisposed) BeginInvoke((Action)(() => {
        if (frame != null) frame.Dispose();
        // libgdiplus draws nothing from a 24-bit image here, so the frame is kept as 32-bit.
        using (Image decoded = Image.FromStream(new MemoryStream(bytes))) frame = new Bitmap(decoded);
        Invalidate();
      })); });
    }

    public Task<string> ExecuteScriptAsync(string script) { return CoreWebView2.ExecuteScriptAsync(script); }

    protected override void OnPaint(PaintEventArgs args) {
      args.Graphics.Clear(BackColor);
      if (frame != null) args.Graphics.DrawImage(frame, 0, 0, frame.Width, frame.Height);
    }

    protected override void OnSizeChanged(EventArgs args) {
      base.OnSizeChanged(args);
      if (CoreWebView2 != null) CoreWebView2.Resize(ClientSize).ContinueWith(task => task.Exception);
    }

    void Mouse(string type, MouseEventArgs args, int clicks) {
      string button = args.Button == MouseButtons.Left ? "left" : args.Button == MouseButtons.Right ? "right" : "none";
      if (CoreWebView2 != null) CoreWebView2.Input("Input.dispatchMouseEvent", new { type, x = args.X, y = args.Y, button, clickCount = clicks, deltaX = 0, deltaY = -args.Delta });
    }

    protected override void OnMouseDown(MouseEventArgs args) { Focus(); Mouse("mousePressed", args, 1); }
    protected override void OnMouseUp(MouseEventArgs args) { Mouse("mouseReleased", args, 1); }
    protected override void OnMouseMove(MouseEventArgs args) { Mouse("mouseMoved", args, 0); }
    protected override void OnMouseWheel(MouseEventArgs args) { Mouse("mouseWheel", args, 0); }
    protected override bool IsInputKey(Keys keyData) { return true; }

    /// <summary>
    /// Only the keys in EditKeys reach the page, and they carry no modifier state, so shortcuts
    /// such as Ctrl+C that work in WebView2 do nothing here.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs args) {
      string key;
      if (CoreWebView2 == null || !EditKeys.TryGetValue(args.KeyCode, out key)) return;
      string text = args.KeyCode == Keys.Enter ? "\r" : "";
      CoreWebView2.Input("Input.dispatchKeyEvent", new { type = text.Length > 0 ? "keyDown" : "rawKeyDown", key, code = key, text, windowsVirtualKeyCode = (int)args.KeyCode });
      CoreWebView2.Input("Input.dispatchKeyEvent", new { type = "keyUp", key, code = key, windowsVirtualKeyCode = (int)args.KeyCode });
    }

    protected override void OnKeyPress(KeyPressEventArgs args) {
      if (CoreWebView2 != null && !char.IsControl(args.KeyChar)) CoreWebView2.Input("Input.insertText", new { text = args.KeyChar.ToString() });
    }

    protected override void Dispose(bool disposing) {
      if (disposing && CoreWebView2 != null) { CoreWebView2.Dispose(); CoreWebView2 = null; }
      if (disposing && frame != null) frame.Dispose();
      base.Dispose(disposing);
    }
  }
}
