/*
 * Hosts a web interface in a borderless WinForms window and relays its JSON messages to a
 * ZapretEngine. Initialize builds a WebView2 environment, blocks navigation, frames, downloads,
 * permissions and popups, and loads an embedded HTML page as a string; the first successful
 * NavigationCompleted marks the window ready. Receive handles window-control messages directly. It
 * runs other actions one at a time on a worker thread, guarded by the busy flag, and answers
 * through Reply. When a QA directory is given, SmokeTest drives the page and window through checks
 * and writes a success marker, or Fail records the error and sets Result to 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed class ZapretWindow : Form {
  /// <summary>
  /// ResizeEdge is the pixel width of the invisible resize band. It is used as form padding, in hit
  /// testing and in border sampling.
  /// </summary>
  const int ResizeEdge = 5, WmNcCalcSize = 131, WmNcHitTest = 132, WmNcPaint = 133, WmNcActivate = 134, DwmBorderColor = 34, WindowStyles = 0xF0000;
  const uint DwmColorNone = 0xFFFFFFFE;
  /// <summary>
  /// Rows select the top, middle or bottom band and columns select left, middle or right. The
  /// centre entry is 1, the same value the hit-test override looks for, so points away from the
  /// edges keep their original result.
  /// </summary>
  static readonly int[,] ResizeHits = { { 13, 12, 14 }, { 10, 1, 11 }, { 16, 15, 17 } };
  [DllImport("user32.dll")] static extern bool IsZoomed(IntPtr window);
  [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref uint value, int size);
  readonly WebView2 web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.FromArgb(24, 24, 24) };
  readonly ZapretEngine engine;
  readonly string qaDirectory;
  readonly JavaScriptSerializer json = new JavaScriptSerializer();
  /// <summary>
  /// True while an engine action runs; it rejects further actions and cancels closing.
  /// </summary>
  bool busy;
  /// <summary>
  /// Set once, after the first successful navigation; it gates Reply from OnResize and makes later
  /// NavigationCompleted events do nothing.
  /// </summary>
  bool ready;
  /// <summary>
  /// One-shot permit that lets exactly the next allowed navigation through NavigationStarting.
  /// </summary>
  bool loadingDocument;
  /// <summary>
  /// Last attempted URI, cut to 90 characters, quoted in the load-failure message.
  /// </summary>
  string navigationUri;

  /// <summary>
  /// Stays 0 unless Fail runs, which sets it to 1.
  /// </summary>
  internal int Result { get; private set; }

  internal ZapretWindow(ZapretEngine engine, string qaDirectory) {
    this.engine = engine;
    this.qaDirectory = qaDirectory;
    Text = "R Zapret";
    Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
    BackColor = Color.FromArgb(28, 28, 28);
    FormBorderStyle = FormBorderStyle.None;
    Padding = new Padding(ResizeEdge);
    // Height is capped by the working area less 32: a 768-pixel working area gives 736, while
    // anything from 852 up gives the full 820.
    ClientSize = new Size(1090, Math.Min(820, Screen.PrimaryScreen.WorkingArea.Height - 32));
    MinimumSize = new Size(640, 570);
    StartPosition = FormStartPosition.CenterScreen;
    Controls.Add(web);
    // Setup starts only once the form is visible; Initialize routes its own exceptions to Fail.
    Shown += async (sender, args) => await Initialize();
    FormClosing += (sender, args) => {
      // Closing is refused while busy, including a close requested by the page itself.
      if (busy) { args.Cancel = true; MessageBox.Show(this, "Дождись завершения текущей операции.", Text); }
    };
  }

  protected override CreateParams CreateParams {
    get { CreateParams cp = base.CreateParams; cp.Style |= WindowStyles; return cp; }
  }

  protected override void OnHandleCreated(EventArgs args) {
    base.OnHandleCreated(args);
    uint noColor = DwmColorNone;
    // The attribute needs a window handle, so the border colour is cleared here, right after the
    // handle exists.
    DwmSetWindowAttribute(Handle, DwmBorderColor, ref noColor, 4);
  }

  protected override void WndProc(ref Message message) {
    // Returning zero for a size calculation with nonzero WParam makes the whole window client
    // area, hiding the frame; a maximized window keeps the default calculation.
    if (message.Msg == WmNcCalcSize && message.WParam != IntPtr.Zero && !IsZoomed(message.HWnd)) {
      message.Result = IntPtr.Zero;
      return;
    }
    if (message.Msg == WmNcPaint && WindowState != FormWindowState.Minimized) {
      message.Result = IntPtr.Zero;
      return;
    }
    if (message.Msg == WmNcActivate && WindowState != FormWindowState.Minimized) message.LParam = new IntPtr(-1);
    base.WndProc(ref message);
    // After default processing, a result of 1 in a Normal window is replaced by the table entry
    // for the edge band under the cursor.
    if (message.Msg == WmNcHitTest && message.Result.ToInt32() == 1 && WindowState == FormWindowState.Normal) {
      long position = message.LParam.ToInt64();
      // LParam packs screen x in the low 16 bits and y above it; the short casts keep negative
      // coordinates on secondary monitors. Example: client point (3, 400) in a 1090×820 client
      // gives row 1, column 0, hit 10.
      Point point = PointToClient(new Point((short)position, (short)(position >> 16)));
      int hit = ResizeHits[
        point.Y < ResizeEdge ? 0 : point.Y >= ClientSize.Height - ResizeEdge ? 2 : 1,
        point.X < ResizeEdge ? 0 : point.X >= ClientSize.Width - ResizeEdge ? 2 : 1];
      message.Result = (IntPtr)hit;
    }
  }

  protected override void OnResize(EventArgs args) {
    base.OnResize(args);
    // Padding exists only in Normal state, matching the hit test, so a maximized web view fills
    // the form.
    Padding = WindowState == FormWindowState.Normal ? new Padding(ResizeEdge) : new Padding(0);
    // Keeps the page's maximize control in step with the real window state.
    if (ready) Reply(new { maximized = WindowState == FormWindowState.Maximized });
  }

  async Task Initialize() {
    try {
      // Without a QA directory, the WebView data folder goes under LocalApplicationData, so test
      // runs keep a separate profile.
      string directory = qaDirectory ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "R Zapret");
      CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(directory, "WebView"));
      await web.EnsureCoreWebView2Async(environment);
      CoreWebView2 core = web.CoreWebView2;
      core.Settings.AreDevToolsEnabled = false;
      core.Settings.AreDefaultContextMenusEnabled = false;
      core.Settings.AreHostObjectsAllowed = false;
      core.Settings.AreBrowserAcceleratorKeysEnabled = false;
      core.Settings.IsWebMessageEnabled = true;
      core.Settings.IsNonClientRegionSupportEnabled = true;
      core.NavigationStarting += (sender, args) => {
        navigationUri = args.Uri.Length > 90 ? args.Uri.Substring(0, 90) : args.Uri;
        // Navigation passes only while loadingDocument is set and the URI is about:blank or an
        // HTML data URI. The first pass clears the flag, so any navigation the page starts later
        // is cancelled.
        args.Cancel = !loadingDocument || (args.Uri != "about:blank" && !args.Uri.StartsWith("data:text/html", StringComparison.Ordinal));
        if (!args.Cancel) loadingDocument = false;
      };
      core.FrameNavigationStarting += (sender, args) => args.Cancel = true;
      core.DownloadStarting += (sender, args) => args.Cancel = true;
      core.PermissionRequested += (sender, args) => args.State = CoreWebView2PermissionState.Deny;
      core.NewWindowRequested += (sender, args) => {
        // Every popup request is marked handled so WebView2 opens no window of its own; only two
        // fixed URIs are handed to the shell.
        args.Handled = true;
        if (args.Uri == "https://projects.example/maker" || args.Uri == "https://projects.example/maker/bypass")
          using (Process.Start(new ProcessStartInfo(args.Uri) { UseShellExecute = true })) { }
      };
      core.WebMessageReceived += Receive;
      core.NavigationCompleted += async (sender, args) => {
        if (ready) return;
        if (!args.IsSuccess) {
          Fail(new IOException("Не удалось открыть интерфейс R Zapret. " + args.WebErrorStatus + " " + navigationUri));
          return;
        }
        ready = true;
        Reply(new { maximized = WindowState == FormWindowState.Maximized });
        if (qaDirectory != null) await SmokeTest();
      };
      // Registered before navigating so the page's first script already sees window.rZapretNative.
      await core.AddScriptToExecuteOnDocumentCreatedAsync("window.rZapretNative = true;");
      // Set just before NavigateToString so that this one navigation passes the filter.
      loadingDocument = true;
      using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ui.html"))
      using (StreamReader reader = new StreamReader(stream)) {
        // The data-native marker depends on an exact text match of the html tag; if the resource
        // differs, the page loads unmarked.
        core.NavigateToString(reader.ReadToEnd().Replace("<html lang=\"ru\">", "<html lang=\"ru\" data-native>"));
      }
    } catch (Exception error) { Fail(error); }
  }

  /// <summary>
  /// An async void event handler, so every exception is caught inside rather than escaping to the
  /// event source.
  /// </summary>
  async void Receive(object sender, CoreWebView2WebMessageReceivedEventArgs args) {
    string source = web.CoreWebView2.Source;
    // Accepts messages only from the current document, and only when that document is one
    // NavigationStarting would allow.
    if (args.Source != source || (source != "about:blank" && !source.StartsWith("data:text/html", StringComparison.Ordinal))) return;
    Dictionary<string, object> message;
    int id; string action;
    try {
      // Oversized messages are dropped without a reply.
      if (args.WebMessageAsJson.Length > 8192) return;
      message = json.Deserialize<Dictionary<string, object>>(args.WebMessageAsJson);
      object windowAction;
      // Window actions are handled even while busy and get no reply.
      if (message.TryGetValue("windowAction", out windowAction)) {
        switch (windowAction as string) {
        case "minimize": WindowState = FormWindowState.Minimized; break;
        case "maximize": WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized; break;
        case "close": Close(); break;
        }
        return;
      }
      // A missing or mistyped id or action throws and the message is dropped silently, since
      // without an id no reply can be addressed.
      id = (int)message["id"]; action = (string)message["action"];
    } catch (Exception) { return; }
    // A concurrent request gets an immediate error with its own id instead of being queued.
    if (busy) { Reply(new { id, error = "Дождись завершения текущей операции." }); return; }
    busy = true;
    try {
      // The engine takes the payload as a JSON string; an absent payload becomes the literal null.
      string payload = message.ContainsKey("payload") ? json.Serialize(message["payload"]) : "null";
      // The engine runs on the thread pool; the await resumes on the UI thread, so Reply and the
      // busy reset run there.
      object data = await Task.Run(() => engine.Execute(action, payload));
      Reply(new { id, data });
    } catch (Exception error) {
      Reply(new { id, error = error.Message });
    } finally { busy = false; }
  }

  void Reply(object data) {
    if (!IsDisposed && web.CoreWebView2 != null) web.CoreWebView2.PostWebMessageAsJson(json.Serialize(data));
  }

  /// <summary>
  /// Checks run in a fixed order: readiness polling up to 40×100 ms, edge-to-edge layout, window
  /// buttons, focus borders at minimum size, fonts, internal settings scrolling, 22 profiles, then
  /// spinner appearance and removal. The first failed check goes to Fail.
  /// </summary>
  async Task SmokeTest() {
    try {
      string state = "";
      for (int attempt = 0; attempt < 40; attempt++) {
        // ExecuteScriptAsync returns JSON text, hence comparisons with "true" and "22".
        state = await web.ExecuteScriptAsync(
          "Boolean(window.rZapretNative && document.querySelector('[data-native-ready]') && document.querySelector('.engine'))");
        if (state == "true") break;
        await Task.Delay(100);
      }
      if (state != "true") throw new IOException("Интерфейс не получил статус от приложения.");
      string badgeState = await web.ExecuteScriptAsync(
        "(() => { const shell=document.querySelector('.shell').getBoundingClientRect();" +
        "const badge=document.querySelector('.top .badge').getBoundingClientRect();" +
        "return shell.top===0 && shell.left===0 && shell.width===innerWidth && shell.height===innerHeight" +
        "&& Math.abs(badge.left+badge.width/2-innerWidth/2)<1 && document.querySelector('.window-controls').offsetWidth>0; })()");
      if (badgeState != "true") throw new IOException("Шапка или границы рабочего окна смещены.");
      await ClickWindowControl("maximize", FormWindowState.Maximized);
      // The same maximize button toggles, so this second click must return the window to Normal.
      await ClickWindowControl("maximize", FormWindowState.Normal);
      await ClickWindowControl("minimize", FormWindowState.Minimized);
      // Shrinking to MinimumSize makes the remaining checks run against the smallest layout.
      WindowState = FormWindowState.Normal;
      Size = MinimumSize;
      CenterToScreen();
      await CheckWindowFocus();
      string fontState = "false";
      for (int attempt = 0; attempt < 40 && fontState != "true"; attempt++) {
        fontState = await web.ExecuteScriptAsync(
          "(() => { const body=getComputedStyle(document.body), brand=document.querySelector('.brand');" +
          "const dot=getComputedStyle(brand.querySelector('.title-dot'));" +
          "return body.fontSize==='15px' && body.fontFamily.startsWith('Comfortaa')" +
          "&& document.fonts.check('15px Comfortaa','Настройки') && document.fonts.check('700 15px Comfortaa','Настройки')" +
          "&& getComputedStyle(brand).fontFamily.startsWith('Manrope') && dot.width===dot.height" +
          "&& (dot.animationName==='title-blink'||matchMedia('(prefers-reduced-motion:reduce)').matches)" +
          "&& brand.querySelector('span').getBoundingClientRect().right<document.querySelector('.top .badge').getBoundingClientRect().left; })()");
        if (fontState != "true") await Task.Delay(100);
      }
      if (fontState != "true") throw new IOException("Шрифты или заголовок отображаются неверно.");
      string settingsScroll = await web.ExecuteScriptAsync(
        "document.querySelector('[data-page=settings]').click();" +
        "Boolean(document.querySelector('main').scrollHeight>document.querySelector('main').clientHeight" +
        "&& document.querySelector('main').scrollWidth===document.querySelector('main').clientWidth" +
        "&& document.documentElement.scrollHeight===innerHeight)");
      if (settingsScroll != "true") throw new IOException("Настройки должны прокручиваться внутри окна.");
      string profileCount = await web.ExecuteScriptAsync(
        "document.querySelector('[data-page=profiles]').click();" +
        "document.querySelectorAll('[data-profile]').length");
      if (profileCount != "22") throw new IOException("Не загружены 22 профиля.");
      string checking = await web.ExecuteScriptAsync(
        "document.querySelector('[data-profile-view=status]').click();" +
        "document.querySelector('[data-action=check-profiles]').click();" +
        "Boolean(document.querySelector('[data-action=check-profiles]:disabled .test-spinner'))");
      if (checking != "true") throw new IOException("Индикатор проверки не появился.");
      string spinnerState = "false";
      for (int attempt = 0; attempt < 40 && spinnerState != "true"; attempt++) {
        await Task.Delay(100);
        spinnerState = await web.ExecuteScriptAsync("!document.querySelector('.test-spinner')");
      }
      if (spinnerState != "true") throw new IOException("Индикатор проверки остался после ответа приложения.");
      File.WriteAllText(Path.Combine(qaDirectory, "ui.ok"),
        "Window border on focus changes, Comfortaa and Manrope, blinking square, minimum-size layout, window controls, 22 profiles and test spinner");
      // Closing through the page's own button also exercises the windowAction path in Receive.
      await web.ExecuteScriptAsync("document.querySelector('[data-window=close]').click()");
    } catch (Exception error) { Fail(error); }
  }

  /// <summary>
  /// Border pixels are sampled with this window active, then inactive while a small overlay holds
  /// focus, then active again. Each 180 ms delay gives time to repaint before sampling.
  /// </summary>
  async Task CheckWindowFocus() {
    Activate();
    await Task.Delay(180);
    if (Form.ActiveForm != this) throw new IOException("Не удалось активировать окно для проверки рамки.");
    CheckBorderPixels();
    using (Form overlay = new Form()) {
      overlay.Size = new Size(140, 90);
      overlay.StartPosition = FormStartPosition.CenterScreen;
      overlay.ShowInTaskbar = false;
      overlay.Show();
      overlay.Activate();
      await Task.Delay(180);
      if (Form.ActiveForm != overlay) throw new IOException("Не удалось проверить рамку неактивного окна.");
      CheckBorderPixels();
    }
    Activate();
    await Task.Delay(180);
    if (Form.ActiveForm != this) throw new IOException("Окно не получило фокус снова.");
    CheckBorderPixels();
  }

  void CheckBorderPixels() {
    // Samples each edge's midpoint at every depth inside the resize band: 5 offsets × 4 points
    // gives 20 screen pixels.
    Rectangle bounds = RectangleToScreen(ClientRectangle);
    int middleX = bounds.Left + bounds.Width / 2;
    int middleY = bounds.Top + bounds.Height / 2;
    using (Bitmap sample = new Bitmap(1, 1))
    using (Graphics graphics = Graphics.FromImage(sample)) {
      for (int offset = 0; offset < ResizeEdge; offset++) {
        Point[] points = { new Point(middleX, bounds.Top + offset), new Point(middleX, bounds.Bottom - offset - 1),
          new Point(bounds.Left + offset, middleY), new Point(bounds.Right - offset - 1, middleY) };
        foreach (Point point in points) {
          graphics.CopyFromScreen(point, Point.Empty, sample.Size);
          Color color = sample.GetPixel(0, 0);
          // A pixel with all three channels above 180 counts as a light border.
          if (color.R > 180 && color.G > 180 && color.B > 180)
            throw new IOException("Светлая рамка в точке " + point + ".");
        }
      }
    }
  }

  async Task ClickWindowControl(string action, FormWindowState expected) {
    await web.ExecuteScriptAsync("document.querySelector('[data-window=" + action + "]').click()");
    // Polls for up to 20×50 ms, about one second.
    for (int attempt = 0; attempt < 20 && WindowState != expected; attempt++) await Task.Delay(50);
    if (WindowState != expected) throw new IOException("Кнопка окна не сработала: " + action);
  }

  void Fail(Exception error) {
    Result = 1;
    // QA runs record the full exception in failure.txt instead of showing a dialog.
    if (qaDirectory != null) File.WriteAllText(Path.Combine(qaDirectory, "failure.txt"), error.ToString());
    else MessageBox.Show(this, error.Message + "\n\nДля интерфейса нужен Microsoft Edge WebView2 Runtime.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
    Close();
  }
}
