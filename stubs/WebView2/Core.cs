/*
 * Stand-in for Microsoft.Web.WebView2.Core on machines without Windows and its Edge runtime: only
 * the types and members that WolfAppRestoreLite uses, over Debian's headless Chromium driven
 * through the DevTools protocol. The environment starts the browser; CoreWebView2 attaches to its
 * page over one WebSocket, holds document requests (the Fetch domain) for the navigation events,
 * gives the page window.chrome.webview through a Runtime binding, and raises every event on the
 * UI thread that attached it. Windows builds use the real NuGet package.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Microsoft.Web.WebView2.Core {
    public class WebView2RuntimeNotFoundException : Exception {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }
    public class CoreWebView2EnvironmentOptions { }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited }
    public enum CoreWebView2CapturePreviewImageFormat { Png }
    /// <summary>Kept as set: DevTools and context menus have no window to show in here.</summary>
    public class CoreWebView2Settings {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreHostObjectsAllowed { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
    }
    public class CoreWebView2File { public string Path { get; internal set; } }
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public bool Handled { get; set; } }
    public class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri { get; internal set; } public bool Cancel { get; set; } }
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs { public bool IsSuccess { get; internal set; } }
    public class CoreWebView2DownloadStartingEventArgs : EventArgs { public bool Cancel { get; set; } }
    /// <summary>Only declared: headless Chromium denies permission prompts itself and reports none.</summary>
    public class CoreWebView2PermissionRequestedEventArgs : EventArgs { public CoreWebView2PermissionState State { get; set; } }
    public class CoreWebView2ProcessFailedEventArgs : EventArgs { public CoreWebView2ProcessFailedKind ProcessFailedKind { get; internal set; } }
    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
        public string Source { get; internal set; }
        public string WebMessageAsJson { get; internal set; }
        public IReadOnlyList<object> AdditionalObjects { get; internal set; }
    }

    /// <summary>One headless Chromium; it ends with the control that uses it or with the program.</summary>
    public class CoreWebView2Environment {
        internal Process Browser;
        internal string Endpoint;
        internal volatile bool Closing;

        static string Find(string folder) {
            foreach (string directory in folder != null ? new[] { folder } : (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':')) {
                string path = Path.Combine(directory, "chromium");
                if (directory.Length > 0 && File.Exists(path)) return path;
            }
            throw new WebView2RuntimeNotFoundException("Chromium was not found.");
        }

        public static string GetAvailableBrowserVersionString(string browserExecutableFolder, CoreWebView2EnvironmentOptions options) {
            using (Process process = Process.Start(new ProcessStartInfo(Find(browserExecutableFolder), "--version") { UseShellExecute = false, RedirectStandardOutput = true })) {
                // "Chromium 156.0.8078.149 built on Debian …" gives 156.0.8078.149.
                string[] words = process.StandardOutput.ReadToEnd().Split(' ');
                process.WaitForExit();
                return words.Length > 1 ? words[1].Trim() : "";
            }
        }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options) {
            string browser = Find(browserExecutableFolder);
            return Task.Run(() => {
                // A null userDataFolder throws here, unlike WebView2, which picks a default user
                // data folder when it is given null.
                Directory.CreateDirectory(userDataFolder);
                string portFile = Path.Combine(userDataFolder, "DevToolsActivePort");
                File.Delete(portFile);
                CoreWebView2Environment environment = new CoreWebView2Environment();
                environment.Browser = Process.Start(new ProcessStartInfo(browser,
                    "--headless --no-sandbox --disable-gpu --disable-quic --no-first-run --disable-background-networking --disable-component-update --disable-sync --remote-debugging-port=0 \"--user-data-dir=" + userDataFolder + "\" about:blank") {
                    UseShellExecute = false, RedirectStandardError = true
                });
                environment.Browser.ErrorDataReceived += delegate { };
                environment.Browser.BeginErrorReadLine();
                environment.Browser.EnableRaisingEvents = true;
                AppDomain.CurrentDomain.ProcessExit += delegate { environment.Close(); };
                // DevToolsActivePort holds the port on its first line and the browser's path on its second.
                for (Stopwatch clock = Stopwatch.StartNew(); environment.Endpoint == null; Thread.Sleep(100)) {
                    if (environment.Browser.HasExited || clock.ElapsedMilliseconds > 30000) { environment.Close(); throw new InvalidOperationException("Chromium did not start."); }
                    string[] lines = File.Exists(portFile) ? File.ReadAllLines(portFile) : new string[0];
                    if (lines.Length >= 2) environment.Endpoint = "ws://127.0.0.1:" + lines[0].Trim() + lines[1].Trim();
                }
                return environment;
            });
        }

        internal void Close() {
            Closing = true;
            try { if (!Browser.HasExited) { Browser.Kill(); Browser.WaitForExit(5000); } } catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) { }
        }
    }

    public class CoreWebView2 {
        const string Binding = "__webviewPost";
        /// <summary>The page's chrome.webview, as WebView2 gives it, added before any page script.</summary>
        const string Bridge = @"(() => {
  const post = window.__webviewPost, listeners = [], objects = {};
  let next = 0;
  Object.defineProperty(window, '__webviewObjects', { value: objects });
  Object.defineProperty(window, '__webviewDeliver', { value: data => {
    const event = new MessageEvent('message', { data });
    for (const listener of listeners.slice()) listener.call(window.chrome.webview, event);
  } });
  window.chrome = window.chrome || {};
  window.chrome.webview = {
    postMessage: data => post(JSON.stringify({ json: JSON.stringify(data) })),
    postMessageWithAdditionalObjects: (data, list) => { objects[++next] = Array.from(list); post(JSON.stringify({ json: JSON.stringify(data), objects: next })); },
    addEventListener: (type, listener) => { if (type === 'message') listeners.push(listener); },
    removeEventListener: (type, listener) => { const at = listeners.indexOf(listener); if (at >= 0) listeners.splice(at, 1); }
  };
})();";
        readonly CoreWebView2Environment environment;
        readonly SynchronizationContext ui;
        readonly ClientWebSocket socket = new ClientWebSocket();
        readonly SemaphoreSlim sending = new SemaphoreSlim(1);
        readonly Dictionary<int, TaskCompletionSource<Dictionary<string, object>>> pending = new Dictionary<int, TaskCompletionSource<Dictionary<string, object>>>();
        readonly Dictionary<string, string> frames = new Dictionary<string, string>();
        readonly Dictionary<int, string> contexts = new Dictionary<int, string>();
        int nextId;
        string targetId, session;
        /// <summary>Whether the top document now shown is an error page.</summary>
        bool failed;

        public CoreWebView2Settings Settings { get; private set; }
        public string Source { get; private set; }
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> FrameNavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
#pragma warning disable 67
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
#pragma warning restore 67
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        CoreWebView2(CoreWebView2Environment environment, SynchronizationContext ui) {
            this.environment = environment; this.ui = ui;
            Settings = new CoreWebView2Settings();
            Source = "about:blank";
        }

        static JavaScriptSerializer Json { get { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }; } }
        static string Text(Dictionary<string, object> row, string name) { object value; return row.TryGetValue(name, out value) ? value as string : null; }

        /// <summary>Attaches to the browser's page target; called on the UI thread by WebView2.</summary>
        internal static async Task<CoreWebView2> AttachAsync(CoreWebView2Environment environment) {
            CoreWebView2 core = new CoreWebView2(environment, SynchronizationContext.Current);
            await core.socket.ConnectAsync(new Uri(environment.Endpoint), CancellationToken.None);
            _ = Task.Run(core.Receive);
            environment.Browser.Exited += delegate { if (!environment.Closing) core.ui.Post(delegate { core.Failed(CoreWebView2ProcessFailedKind.BrowserProcessExited); }, null); };
            await core.Call("Target.setDiscoverTargets", new { discover = true }, false);
            Dictionary<string, object> targets = await core.Call("Target.getTargets", null, false);
            core.targetId = ((object[])targets["targetInfos"]).Cast<Dictionary<string, object>>().First(info => Text(info, "type") == "page")["targetId"] as string;
            core.session = Text(await core.Call("Target.attachToTarget", new { targetId = core.targetId, flatten = true }, false), "sessionId");
            await core.Call("Page.enable", null);
            await core.Call("Runtime.enable", null);
            await core.Call("Runtime.addBinding", new { name = Binding });
            await core.Call("Page.addScriptToEvaluateOnNewDocument", new { source = Bridge });
            await core.Call("Fetch.enable", new { patterns = new[] { new { urlPattern = "*", resourceType = "Document", requestStage = "Request" } } });
            // The browser itself denies every download, so no download goes ahead whether or not a
            // DownloadStarting handler cancels it; in WebView2 a download that no handler cancels
            // proceeds.
            await core.Call("Browser.setDownloadBehavior", new { behavior = "deny", eventsEnabled = true }, false);
            return core;
        }

        /// <summary>Sends one command, to the page's session unless page is false, and returns its result.</summary>
        async Task<Dictionary<string, object>> Call(string method, object parameters, bool page = true) {
            int id = Interlocked.Increment(ref nextId);
            TaskCompletionSource<Dictionary<string, object>> answer = new TaskCompletionSource<Dictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (pending) pending[id] = answer;
            Dictionary<string, object> message = new Dictionary<string, object> { { "id", id }, { "method", method }, { "params", parameters ?? new Dictionary<string, object>() } };
            if (page) message["sessionId"] = session;
            byte[] bytes = Encoding.UTF8.GetBytes(Json.Serialize(message));
            await sending.WaitAsync();
            try { await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None); }
            finally { sending.Release(); }
            return await answer.Task;
        }

        /// <summary>A command whose answer nobody waits for.</summary>
        void Fire(string method, object parameters, bool page = true) { Call(method, parameters, page).ContinueWith(task => task.Exception, TaskContinuationOptions.OnlyOnFaulted); }

        /// <summary>Reads the socket: answers complete their commands, events go to the UI thread.</summary>
        async Task Receive() {
            byte[] buffer = new byte[65536];
            MemoryStream message = new MemoryStream();
            try {
                while (true) {
                    WebSocketReceiveResult part = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (part.MessageType == WebSocketMessageType.Close) break;
                    message.Write(buffer, 0, part.Count);
                    if (!part.EndOfMessage) continue;
                    Dictionary<string, object> json = (Dictionary<string, object>)Json.DeserializeObject(Encoding.UTF8.GetString(message.ToArray()));
                    message.SetLength(0);
                    object id, error;
                    if (!json.TryGetValue("id", out id)) { ui.Post(delegate { Event(Text(json, "method"), (Dictionary<string, object>)json["params"]); }, null); continue; }
                    TaskCompletionSource<Dictionary<string, object>> answer;
                    lock (pending) { pending.TryGetValue((int)id, out answer); pending.Remove((int)id); }
                    if (answer == null) continue;
                    if (json.TryGetValue("error", out error)) answer.SetException(new InvalidOperationException(Text((Dictionary<string, object>)error, "message")));
                    else answer.SetResult((Dictionary<string, object>)json["result"]);
                }
            } catch (Exception) { }
            lock (pending) { foreach (var answer in pending.Values) answer.TrySetException(new InvalidOperationException("The browser connection closed.")); pending.Clear(); }
        }

        void Event(string method, Dictionary<string, object> p) {
            if (method == "Fetch.requestPaused") {
                bool top = Text(p, "frameId") == targetId;
                CoreWebView2NavigationStartingEventArgs args = new CoreWebView2NavigationStartingEventArgs { Uri = Text((Dictionary<string, object>)p["request"], "url") };
                EventHandler<CoreWebView2NavigationStartingEventArgs> handler = top ? NavigationStarting : FrameNavigationStarting;
                if (handler != null) handler(this, args);
                if (!args.Cancel) { Fire("Fetch.continueRequest", new { requestId = p["requestId"] }); return; }
                Fire("Fetch.failRequest", new { requestId = p["requestId"], errorReason = "Aborted" });
                if (top) Completed(false);
            } else if (method == "Page.frameNavigated") {
                Dictionary<string, object> frame = (Dictionary<string, object>)p["frame"];
                frames[Text(frame, "id")] = Text(frame, "url");
                if (Text(frame, "id") == targetId) { Source = Text(frame, "url"); failed = frame.ContainsKey("unreachableUrl"); }
            } else if (method == "Page.loadEventFired") Completed(!failed);
            else if (method == "Runtime.executionContextCreated") {
                Dictionary<string, object> context = (Dictionary<string, object>)p["context"];
                object data; if (context.TryGetValue("auxData", out data)) contexts[(int)context["id"]] = Text((Dictionary<string, object>)data, "frameId");
            } else if (method == "Runtime.bindingCalled" && Text(p, "name") == Binding) Message(p);
            else if (method == "Target.targetCreated") {
                Dictionary<string, object> info = (Dictionary<string, object>)p["targetInfo"];
                if (Text(info, "type") != "page" || Text(info, "openerId") != targetId) return;
                CoreWebView2NewWindowRequestedEventArgs args = new CoreWebView2NewWindowRequestedEventArgs();
                if (NewWindowRequested != null) NewWindowRequested(this, args);
                // Handled here closes a page the browser has already opened, and the event args
                // carry no Uri or NewWindow; in WebView2, setting Handled stops the new window
                // from being created.
                if (args.Handled) Fire("Target.closeTarget", new { targetId = info["targetId"] }, false);
            } else if (method == "Target.targetCrashed" && Text(p, "targetId") == targetId) Failed(CoreWebView2ProcessFailedKind.RenderProcessExited);
            else if (method == "Browser.downloadWillBegin") {
                CoreWebView2DownloadStartingEventArgs args = new CoreWebView2DownloadStartingEventArgs();
                if (DownloadStarting != null) DownloadStarting(this, args);
                if (args.Cancel) Fire("Browser.cancelDownload", new { guid = p["guid"] }, false);
            }
        }

        void Completed(bool success) { if (NavigationCompleted != null) NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = success }); }
        void Failed(CoreWebView2ProcessFailedKind kind) { if (ProcessFailed != null) ProcessFailed(this, new CoreWebView2ProcessFailedEventArgs { ProcessFailedKind = kind }); }

        /// <summary>A page's post: each additional object becomes a CoreWebView2File when it is a File.</summary>
        async void Message(Dictionary<string, object> p) {
            CoreWebView2WebMessageReceivedEventArgs args;
            try {
                Dictionary<string, object> post = (Dictionary<string, object>)Json.DeserializeObject(Text(p, "payload"));
                List<object> objects = new List<object>();
                object list;
                if (post.TryGetValue("objects", out list)) {
                    string expression = "window.__webviewObjects[" + (int)list + "]";
                    Dictionary<string, object> array = (Dictionary<string, object>)(await Call("Runtime.evaluate", new { expression = expression, contextId = p["executionContextId"] }))["result"];
                    Fire("Runtime.evaluate", new { expression = "delete " + expression, contextId = p["executionContextId"] });
                    foreach (Dictionary<string, object> property in (object[])(await Call("Runtime.getProperties", new { objectId = array["objectId"], ownProperties = true }))["result"]) {
                        int index; object value;
                        if (!int.TryParse(Text(property, "name"), out index) || !property.TryGetValue("value", out value)) continue;
                        Dictionary<string, object> item = (Dictionary<string, object>)value;
                        if (Text(item, "className") == "File") objects.Add(new CoreWebView2File { Path = Text(await Call("DOM.getFileInfo", new { objectId = item["objectId"] }), "path") });
                        else objects.Add(new object());
                    }
                }
                string frame, source;
                contexts.TryGetValue((int)p["executionContextId"], out frame);
                frames.TryGetValue(frame ?? "", out source);
                args = new CoreWebView2WebMessageReceivedEventArgs { Source = source, WebMessageAsJson = Text(post, "json"), AdditionalObjects = objects };
            } catch (Exception) {
                // A post that the bridge did not make, or a page that went away meanwhile, is dropped.
                return;
            }
            if (WebMessageReceived != null) WebMessageReceived(this, args);
        }

        /// <summary>
        /// Navigate returns before the command is answered and drops a failed command, unlike
        /// WebView2, whose Navigate throws ArgumentException for a URI it cannot parse.
        /// </summary>
        public void Navigate(string uri) { Fire("Page.navigate", new { url = uri }); }

        public async Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) {
            return Text(await Call("Page.addScriptToEvaluateOnNewDocument", new { source = javaScript }), "identifier");
        }

        /// <summary>Delivers a message event whose data is the parsed JSON to the top document.</summary>
        public void PostWebMessageAsJson(string webMessageAsJson) { Fire("Runtime.evaluate", new { expression = "window.__webviewDeliver(" + webMessageAsJson + ")" }); }

        public async Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson) {
            return Json.Serialize(await Call(methodName, Json.DeserializeObject(parametersAsJson)));
        }

        /// <summary>
        /// The format argument is ignored and the image is always PNG, the only member of this
        /// stub's enum; WebView2 also offers Jpeg.
        /// </summary>
        public async Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream) {
            byte[] image = Convert.FromBase64String(Text(await Call("Page.captureScreenshot", new { format = "png" }), "data"));
            await imageStream.WriteAsync(image, 0, image.Length);
        }
    }
}
