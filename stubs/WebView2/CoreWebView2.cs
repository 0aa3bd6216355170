// Stand-in for the WebView2 control's core (Microsoft.Web.WebView2.Core) off Windows, where the
// Edge runtime does not exist. It hands the page on to Debian's Chromium through the DevTools
// protocol and has only the members that ZapretWindow uses.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Microsoft.Web.WebView2.Core {
  public enum CoreWebView2PermissionState { Default, Allow, Deny }
  public enum CoreWebView2WebErrorStatus { Unknown, ConnectionAborted }

  public class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri { get; internal set; } public bool Cancel { get; set; } }
  public class CoreWebView2NavigationCompletedEventArgs : EventArgs { public bool IsSuccess { get; internal set; } public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; } }
  public class CoreWebView2WebMessageReceivedEventArgs : EventArgs { public string Source { get; internal set; } public string WebMessageAsJson { get; internal set; } }
  public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public string Uri { get; internal set; } public bool Handled { get; set; } }
  public class CoreWebView2DownloadStartingEventArgs : EventArgs { public bool Cancel { get; set; } }
  public class CoreWebView2PermissionRequestedEventArgs : EventArgs { public CoreWebView2PermissionState State { get; set; } }

  /// <summary>
  /// These settings are only stored here and nothing in this stub reads them, while WebView2
  /// applies them to the browser, for example turning off DevTools or the default context menu.
  /// </summary>
  public class CoreWebView2Settings {
    public bool AreDevToolsEnabled { get; set; }
    public bool AreDefaultContextMenusEnabled { get; set; }
    public bool AreHostObjectsAllowed { get; set; }
    public bool AreBrowserAcceleratorKeysEnabled { get; set; }
    public bool IsWebMessageEnabled { get; set; }
    public bool IsNonClientRegionSupportEnabled { get; set; }
  }

  public class CoreWebView2Environment {
    internal string UserDataFolder { get; private set; }
    /// <summary>
    /// The browserExecutableFolder argument is ignored in this stub, while WebView2 uses it to
    /// choose which browser runtime to run.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder) {
      return Task.FromResult(new CoreWebView2Environment { UserDataFolder = Path.GetFullPath(userDataFolder) });
    }
  }

  public class CoreWebView2 : IDisposable {
    // Runs in every document before its own scripts: chrome.webview over the two DevTools
    // bindings, and new windows (target=_blank links, window.open) handed to the host.
    const string Bridge = @"(() => { const listeners = [];
      window.chrome = window.chrome || {};
      window.chrome.webview = { postMessage: m => window.rZapretPost(JSON.stringify(m)),
        addEventListener: (type, f) => { if (type === 'message') listeners.push(f); } };
      window.rZapretDeliver = data => listeners.forEach(f => f({ data }));
      window.open = url => { window.rZapretOpen(new URL(url, location.href).href); return null; };
      document.addEventListener('click', e => { const a = e.target.closest && e.target.closest('a[target=_blank]');
        if (a) { e.preventDefault(); window.open(a.href); } }, true); })();";
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    readonly ConcurrentDictionary<int, TaskCompletionSource<Dictionary<string, object>>> pending = new ConcurrentDictionary<int, TaskCompletionSource<Dictionary<string, object>>>();
    readonly SemaphoreSlim sending = new SemaphoreSlim(1);
    readonly ClientWebSocket socket = new ClientWebSocket();
    readonly SynchronizationContext ui;
    readonly Process browser;
    readonly Action<byte[]> paint;
    int lastId;
    bool navigating;

    public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
    public string Source { get; private set; } = "about:blank";
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
#pragma warning disable 67 // Never raised here: frames, downloads and permissions are not handed on.
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> FrameNavigationStarting;
    public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
#pragma warning restore 67

    CoreWebView2(Process browser, Action<byte[]> paint) {
      this.browser = browser;
      this.paint = paint;
      ui = SynchronizationContext.Current;
    }

    /// <summary>
    /// Starts headless Chromium with its profile in the environment's folder, connects to its page
    /// and starts the screencast that the control paints.
    /// </summary>
    internal static async Task<CoreWebView2> StartAsync(CoreWebView2Environment environment, Size size, Action<byte[]> paint) {
      Directory.CreateDirectory(environment.UserDataFolder);
      // Chromium runs under sh, which ends it once this process closes sh's input: on Dispose, or
      // when this process ends in any way.
      Process browser = new Process { StartInfo = new ProcessStartInfo("sh",
        "-c 'exec 3<&0; chromium \"$@\" <&- & pid=$!; { read line <&3; kill $pid; } & wait $pid' sh " +
        "--headless --no-sandbox --disable-gpu --no-first-run --disable-background-networking --disable-component-update --disable-sync " +
        "--remote-debugging-port=0 --user-data-dir=\"" + environment.UserDataFolder + "\" about:blank") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardError = true } };
      TaskCompletionSource<string> listening = new TaskCompletionSource<string>();
      browser.ErrorDataReceived += (sender, args) => {
        if (args.Data != null && args.Data.StartsWith("DevTools listening on ", StringComparison.Ordinal)) listening.TrySetResult(args.Data.Substring(22));
      };
      browser.EnableRaisingEvents = true;
      browser.Exited += (sender, args) => listening.TrySetException(new IOException("Chromium завершился при запуске."));
      browser.Start();
      browser.BeginErrorReadLine();
      CoreWebView2 core = new CoreWebView2(browser, paint);
      try {
        Uri endpoint = new Uri(await listening.Task);
        string target;
        using (HttpClient client = new HttpClient(new HttpClientHandler { UseProxy = false })) {
          target = await client.GetStringAsync("http://" + endpoint.Authority + "/json/list");
        }
        foreach (Dictionary<string, object> page in Json.Deserialize<Dictionary<string, object>[]>(target))
          if ((string)page["type"] == "page") { await core.socket.ConnectAsync(new Uri((string)page["webSocketDebuggerUrl"]), CancellationToken.None); break; }
        Task receiving = core.ReceiveLoop();
        await core.Send("Page.enable", null);
        await core.Send("Runtime.enable", null);
        await core.Send("Runtime.addBinding", new { name = "rZapretPost" });
        await core.Send("Runtime.addBinding", new { name = "rZapretOpen" });
        await core.Send("Page.addScriptToEvaluateOnNewDocument", new { source = Bridge });
        await core.Resize(size);
        await core.Send("Page.startScreencast", new { format = "png", everyNthFrame = 1 });
      } catch { core.Dispose(); throw; }
      return core;
    }

    internal Task Resize(Size size) {
      return Send("Emulation.setDeviceMetricsOverride", new { width = Math.Max(1, size.Width), height = Math.Max(1, size.Height), deviceScaleFactor = 1, mobile = false });
    }

    internal void Input(string method, object parameters) { Send(method, parameters).ContinueWith(task => task.Exception); }

    public async Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) {
      return (string)(await Send("Page.addScriptToEvaluateOnNewDocument", new { source = javaScript }))["identifier"];
    }

    /// <summary>
    /// Content of any size is accepted in this stub, while WebView2 refuses HTML content larger
    /// than 2 MB.
    /// </summary>
    public async void NavigateToString(string htmlContent) {
      string uri = "data:text/html;charset=utf-8;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(htmlContent));
      CoreWebView2NavigationStartingEventArgs starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
      if (NavigationStarting != null) NavigationStarting(this, starting);
      if (starting.Cancel) return;
      Source = uri;
      navigating = true;
      Dictionary<string, object> result = await Send("Page.navigate", new { url = uri });
      if (result.ContainsKey("errorText") && navigating) {
        navigating = false;
        // Every failed navigation is reported as ConnectionAborted in this stub, while WebView2
        // gives a status that matches the error.
        if (NavigationCompleted != null) NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = false, WebErrorStatus = CoreWebView2WebErrorStatus.ConnectionAborted });
      }
    }

    public void PostWebMessageAsJson(string webMessageAsJson) { Input("Runtime.evaluate", new { expression = "window.rZapretDeliver && rZapretDeliver(" + webMessageAsJson + ")" }); }

    /// <summary>
    /// Gives the script's value as JSON text, as WebView2 does: "true", "22", and "null" for
    /// undefined or an exception.
    /// </summary>
    public async Task<string> ExecuteScriptAsync(string javaScript) {
      Dictionary<string, object> result = await Send("Runtime.evaluate", new { expression = javaScript, returnByValue = true, userGesture = true });
      object value;
      if (result.ContainsKey("exceptionDetails") || !((Dictionary<string, object>)result["result"]).TryGetValue("value", out value)) return "null";
      return Json.Serialize(value);
    }

    async Task<Dictionary<string, object>> Send(string method, object parameters) {
      int id = Interlocked.Increment(ref lastId);
      TaskCompletionSource<Dictionary<string, object>> reply = new TaskCompletionSource<Dictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
      pending[id] = reply;
      byte[] bytes = Encoding.UTF8.GetBytes(Json.Serialize(new { id, method, @params = parameters ?? new object() }));
      await sending.WaitAsync().ConfigureAwait(false);
      try { await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false); }
      finally { sending.Release(); }
      return await reply.Task;
    }

    async Task ReceiveLoop() {
      byte[] buffer = new byte[65536];
      MemoryStream message = new MemoryStream();
      try {
        while (socket.State == WebSocketState.Open) {
          WebSocketReceiveResult part = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
          if (part.MessageType == WebSocketMessageType.Close) break;
          message.Write(buffer, 0, part.Count);
          if (!part.EndOfMessage) continue;
          Dictionary<string, object> received = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(message.ToArray()));
          message.SetLength(0);
          TaskCompletionSource<Dictionary<string, object>> reply;
          if (received.ContainsKey("id") && pending.TryRemove((int)received["id"], out reply)) {
            if (received.ContainsKey("error")) reply.SetException(new IOException("DevTools: " + Json.Serialize(received["error"])));
            else reply.SetResult((Dictionary<string, object>)received["result"]);
          } else if (received.ContainsKey("method")) {
            string method = (string)received["method"];
            Dictionary<string, object> parameters = (Dictionary<string, object>)received["params"];
            if (method == "Page.screencastFrame") {
              Input("Page.screencastFrameAck", new { sessionId = parameters["sessionId"] });
              paint(Convert.FromBase64String((string)parameters["data"]));
            } else ui.Post(state => Raise(method, parameters), null);
          }
        }
      } catch (Exception) { }
      foreach (TaskCompletionSource<Dictionary<string, object>> reply in pending.Values) reply.TrySetException(new IOException("Chromium закрыл соединение."));
    }

    void Raise(string method, Dictionary<string, object> parameters) {
      if (method == "Page.loadEventFired" && navigating) {
        navigating = false;
        if (NavigationCompleted != null) NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = true });
      } else if (method == "Runtime.bindingCalled" && (string)parameters["name"] == "rZapretPost") {
        if (WebMessageReceived != null) WebMessageReceived(this, new CoreWebView2WebMessageReceivedEventArgs { Source = Source, WebMessageAsJson = (string)parameters["payload"] });
      } else if (method == "Runtime.bindingCalled" && (string)parameters["name"] == "rZapretOpen") {
        // Handled is never read, so a request that no handler takes opens nothing, while WebView2
        // opens its own popup window; window.open also gives the page null here.
        if (NewWindowRequested != null) NewWindowRequested(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = (string)parameters["payload"] });
      }
    }

    public void Dispose() {
      socket.Dispose();
      browser.StandardInput.Close();
      browser.WaitForExit(5000);
      browser.Dispose();
    }
  }
}
