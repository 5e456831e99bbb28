/*
 * Hosts a web interface, served by a child process, inside an embedded WebView2 control and relays
 * JSON messages between the two. On first show, StartHost launches the child with standard input
 * and output redirected and reads its output line by line. Lines tagged as page messages go to the
 * page, and other lines go to HandleHostMessage, which drives the window, runs Native operations
 * and replies through Send. Messages from the page arrive in PageMessage and are checked before
 * being passed to the child. Nothing reaches the page until a "navigate" request has fixed appUri,
 * and a user close waits for the child to answer through Finish.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.VisualBasic.FileIO;

/// <summary>
/// Window whose lifetime follows the child process; ExitCode keeps the code given to Finish and
/// stays 0 if Finish never ran.
/// </summary>
internal class LiteWindow : Form {
    private readonly string root;
    private readonly string[] args;
    /// <summary>
    /// Self-check mode keeps the window off-screen and unfocused, and writes errors to a file
    /// instead of showing a message box.
    /// </summary>
    private readonly bool check;
    private readonly WebView2 web;
    private CoreWebView2 core;
    /// <summary>
    /// Set once by the "navigate" operation; Trusted accepts only its port and rejects everything
    /// while it is null.
    /// </summary>
    private Uri appUri;
    private System.Diagnostics.Process worker;
    /// <summary>
    /// Writes to the child's standard input; Send and FormClosing treat null as no connected child.
    /// </summary>
    private StreamWriter writer;
    /// <summary>
    /// Set only by Finish; once true, Send, PageMessage and Fail do nothing and FormClosing lets
    /// the close go ahead.
    /// </summary>
    private bool exiting;
    /// <summary>
    /// Horizontal DPI divided by 96, measured in StartHost, for example 144 DPI gives 1.5; stays 1
    /// until then.
    /// </summary>
    private float dpiScale;
    public int ExitCode { get; private set; }
    protected override bool ShowWithoutActivation { get { return check; } }
    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(IntPtr handle, int attribute, ref int value, int size);

    public LiteWindow(string[] flags, bool selfCheck) {
        root = AppDomain.CurrentDomain.BaseDirectory;
        args = flags;
        check = selfCheck;
        web = new WebView2 { Dock = DockStyle.Fill };
        dpiScale = 1f;
        Text = "Wolf App Restore Lite";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        Rectangle work = Screen.PrimaryScreen.WorkingArea;
        // Capped at 1440x970 while leaving 60 and 50 pixels of margin, e.g. a 1366x728 working
        // area gives 1306x678.
        Size = new Size(Math.Min(1440, work.Width - 60), Math.Min(970, work.Height - 50));
        StartPosition = FormStartPosition.CenterScreen;
        if (check) {
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Location = new Point(-16000, 0);
        }
        AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = Color.FromArgb(20, 20, 21);
        web.DefaultBackgroundColor = BackColor;
        Controls.Add(web);
        // Async void handler; StartHost catches its own exceptions, so failures end in Fail or
        // Finish.
        Shown += async delegate { await StartHost(); };
        FormClosing += delegate(object s, FormClosingEventArgs e) {
            if (exiting || writer == null) return;
            // While a child is connected, a user close is cancelled and the child is told
            // "closing"; the form actually closes only after Finish sets exiting.
            e.Cancel = true;
            Send(new { type = "closing" });
        };
        FormClosed += delegate {
            // Disposing the Process object releases the handle but does not end the child process.
            if (writer != null) writer.Dispose();
            if (worker != null) worker.Dispose();
        };
    }

    private async Task StartHost() {
        try {
            // An empty folder setting throws here and is reported through the general catch below.
            string userData = check ? Environment.GetEnvironmentVariable("WOLF_MOVE_SELF_CHECK_DATA") :
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Wolf App Restore Lite");
            if (String.IsNullOrEmpty(userData)) throw new InvalidOperationException("Не задана папка проверки.");
            // Environment creation starts now and is awaited only after the child is launched, so
            // both start up in parallel.
            Task<CoreWebView2Environment> starting = CoreWebView2Environment.CreateAsync(null, Path.Combine(userData, "WebView2"), null);
            // Command line is the quoted script path followed by every window argument quoted by
            // QuoteArgument.
            System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo(Path.Combine(root, "node.exe"),
                "\"" + Path.Combine(root, "app", "main.cjs") + "\" " + String.Join(" ", args.Select(QuoteArgument))) {
                UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = root,
                RedirectStandardInput = true, RedirectStandardOutput = true,
                StandardOutputEncoding = new UTF8Encoding(false)
            };
            startInfo.EnvironmentVariables["WOLF_RESTORE_HOST"] = "webview2";
            startInfo.EnvironmentVariables["WOLF_DOCUMENTS"] = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            // Working area is sent in device-independent units, e.g. 2880 pixels at scale 1.5
            // gives 1920.
            Rectangle area = Screen.FromControl(this).WorkingArea;
            using (Graphics graphics = CreateGraphics()) { dpiScale = graphics.DpiX / 96f; }
            startInfo.EnvironmentVariables["WOLF_AREA_WIDTH"] = ((int)(area.Width / dpiScale)).ToString();
            startInfo.EnvironmentVariables["WOLF_AREA_HEIGHT"] = ((int)(area.Height / dpiScale)).ToString();
            worker = System.Diagnostics.Process.Start(startInfo);
            // Wraps the raw stream to write UTF-8 without a byte-order mark and flushes each line
            // so the child sees it at once.
            writer = new StreamWriter(worker.StandardInput.BaseStream, new UTF8Encoding(false)) { AutoFlush = true };
            CoreWebView2Environment environment = await starting;
            // The form may have been closed while the environment was being created.
            if (IsDisposed) return;
            await web.EnsureCoreWebView2Async(environment);
            core = web.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            // New windows, subframe navigations, downloads and permission requests are all
            // refused; top-level navigation must pass Trusted.
            core.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; };
            core.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e) {
                if (!Trusted(e.Uri)) e.Cancel = true;
            };
            core.FrameNavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e) { e.Cancel = true; };
            core.DownloadStarting += delegate(object s, CoreWebView2DownloadStartingEventArgs e) { e.Cancel = true; };
            core.PermissionRequested += delegate(object s, CoreWebView2PermissionRequestedEventArgs e) { e.State = CoreWebView2PermissionState.Deny; };
            core.WebMessageReceived += PageMessage;
            // Only browser or renderer exits end the program; other failure kinds are ignored.
            core.ProcessFailed += delegate(object s, CoreWebView2ProcessFailedEventArgs e) {
                if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited ||
                    e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited) Fail("Окно программы закрылось. Откройте Wolf App Restore Lite снова.");
            };
            // The awaits resume on the UI thread, so handlers can touch the form directly; the
            // loop ends when the child closes its output or the form is disposed.
            for (string line; !IsDisposed && (line = await worker.StandardOutput.ReadLineAsync()) != null;) {
                // Ordinal prefix match on the raw text, so only lines starting exactly this way
                // are forwarded unparsed, and only while the page sits at the app address.
                if (line.StartsWith("{\"type\":\"page\",", StringComparison.Ordinal)) {
                    if (Trusted(core.Source)) core.PostWebMessageAsJson(line);
                } else {
                    Dictionary<string, object> host = Program.Json.Deserialize<Dictionary<string, object>>(line);
                    HandleHostMessage(host);
                }
            }
            // End of output without exiting means the child stopped on its own.
            if (!exiting && !IsDisposed) Fail("Служба программы завершила работу. Откройте Wolf App Restore Lite снова.");
        } catch (WebView2RuntimeNotFoundException) {
            if (MessageBox.Show("Для окна программы нужен Microsoft Edge WebView2. Открыть страницу установки Microsoft?",
                Text, MessageBoxButtons.YesNo) == DialogResult.Yes)
                System.Diagnostics.Process.Start("https://developer.microsoft.com/microsoft-edge/webview2/");
            // Missing runtime ends with exit code 1 whether or not the install page is opened.
            Finish(1);
        } catch (Exception error) { Fail(error.Message); }
    }

    /// <summary>
    /// Quotes one argument by the usual Windows command-line rules; for example, C:\x y\ becomes
    /// "C:\x y\\" and a"b becomes "a\"b".
    /// </summary>
    private static string QuoteArgument(string value) {
        // Values without space, tab or quote pass unchanged; an empty value still becomes a pair
        // of quotes.
        if (value.Length > 0 && value.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return value;
        StringBuilder quoted = new StringBuilder("\"");
        int slashes = 0;
        foreach (char c in value) {
            // Backslashes are counted rather than written, because their number depends on what
            // follows them.
            if (c == '\\') { slashes++; continue; }
            // Before a quote the run is doubled and one more escapes the quote; elsewhere it is
            // copied as is.
            quoted.Append('\\', c == '"' ? slashes * 2 + 1 : slashes);
            slashes = 0;
            quoted.Append(c);
        }
        // A trailing run is doubled so the closing quote is not escaped.
        quoted.Append('\\', slashes * 2).Append('"');
        return quoted.ToString();
    }

    private bool Trusted(string url) {
        Uri value;
        return appUri != null && Uri.TryCreate(url, UriKind.Absolute, out value) && value.Scheme == "http" &&
            value.Host == "127.0.0.1" && value.Port == appUri.Port && value.UserInfo.Length == 0 &&
            value.AbsolutePath == "/" && value.Query.Length == 0;
    }

    private void PageMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e) {
        // Both the sending frame and the current page must be at the app address.
        if (exiting || !Trusted(e.Source) || !Trusted(core.Source)) return;
        try {
            // Messages longer than 1048576 characters are dropped without reply.
            if (e.WebMessageAsJson.Length > 1048576) return;
            Dictionary<string, object> payload = Program.Json.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson);
            string channel = Program.TextValue(payload, "channel");
            // The id must be a positive int, since replies are matched to it.
            if (!(payload["id"] is int) || (int)payload["id"] < 1) return;
            if (channel == "wolf:drop-files") {
                IReadOnlyList<object> objects = e.AdditionalObjects;
                // Between 1 and 100 attached objects, all of them files, are required; otherwise
                // an error goes straight back to the page.
                if (objects == null || objects.Count < 1 || objects.Count > 100 || objects.Any(f => !(f is CoreWebView2File))) {
                    core.PostWebMessageAsJson(Program.Json.Serialize(new { id = payload["id"], error = "Перетащите IPA-файлы с этого компьютера." }));
                    return;
                }
                Send(new { type = "page", id = payload["id"], channel = channel, files = objects.Cast<CoreWebView2File>().Select(f => f.Path).ToArray() });
            } else if (channel == "wolf:invoke" && payload["action"] is string && payload.ContainsKey("payload") && payload["payload"] is Dictionary<string, object>) {
                Send(new { type = "page", id = payload["id"], channel = channel, action = payload["action"], payload = payload["payload"] });
            }
        } catch (ArgumentException) {
        } catch (KeyNotFoundException) {
        }
    }

    /// <summary>
    /// Writes one JSON object per line; a write failure means the child is gone and ends the
    /// program.
    /// </summary>
    private void Send(object message) {
        if (exiting || writer == null) return;
        try { writer.WriteLine(Program.Json.Serialize(message)); }
        catch (IOException) { Fail("Связь с приложением прервана."); }
    }

    /// <summary>
    /// Runs once; exiting is set before Close so FormClosing does not cancel the close.
    /// </summary>
    private void Finish(int code) {
        if (exiting) return;
        exiting = true; ExitCode = code; Close();
    }

    /// <summary>
    /// Reports only the first failure, then exits with code 1; in self-check mode the message goes
    /// to webview-error.txt in the check folder.
    /// </summary>
    private void Fail(string message) {
        if (exiting || IsDisposed) return;
        if (check) {
            string data = Environment.GetEnvironmentVariable("WOLF_MOVE_SELF_CHECK_DATA");
            if (!String.IsNullOrEmpty(data)) File.WriteAllText(Path.Combine(data, "webview-error.txt"), message);
        } else MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        Finish(1);
    }

    /// <summary>
    /// Async void and not awaited by the read loop, so several native calls can be in flight and
    /// their replies may return out of order.
    /// </summary>
    private async void HandleHostMessage(Dictionary<string, object> message) {
        try {
            string type = Program.TextValue(message, "type");
            // Exit code is read from the "code" field.
            if (type == "exit") Finish(Convert.ToInt32(message["code"]));
            else if (type == "alert") MessageBox.Show(this, Program.TextValue(message, "message"), Program.TextValue(message, "title"));
            else if (type == "window") {
                switch (Program.TextValue(message, "action")) {
                    case "show": Show(); if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal; Activate(); break;
                    case "hide": Hide(); break;
                    case "color": SetWindowColor(Program.TextValue(message, "color")); break;
                    // Sizes from the child are device-independent and are scaled by Pixels.
                    case "size": ClientSize = Pixels((int)message["width"], (int)message["height"]); break;
                    case "minimum": MinimumSize = Pixels((int)message["width"], (int)message["height"]); break;
                }
            } else if (type == "native") {
                object value = await Native(Program.TextValue(message, "method"), (Dictionary<string, object>)message["args"]);
                // The reply carries the same id as the request.
                Send(new { type = "reply", id = message["id"], value = value });
            }
        } catch (Exception error) {
            // Errors are returned to a request that has an id; without one they end the program.
            if (message.ContainsKey("id")) Send(new { type = "reply", id = message["id"], error = error.Message });
            else Fail(error.Message);
        }
    }

    private void SetWindowColor(string color) {
        BackColor = ColorTranslator.FromHtml(color);
        web.DefaultBackgroundColor = BackColor;
        // Brightness below 0.5 sets the frame flag to 1.
        int dark = BackColor.GetBrightness() < 0.5f ? 1 : 0;
        // Tries attribute 20 and, if that call returns a nonzero result, sets attribute 19 with
        // the same value.
        if (DwmSetWindowAttribute(Handle, 20, ref dark, 4) != 0) DwmSetWindowAttribute(Handle, 19, ref dark, 4);
    }

    private Size Pixels(int width, int height) {
        // Example: 800x600 at scale 1.25 gives 1000x750.
        return new Size((int)Math.Round(width * dpiScale), (int)Math.Round(height * dpiScale));
    }

    private async Task<object> Native(string method, Dictionary<string, object> arguments) {
        if (method == "navigate") {
            var done = new TaskCompletionSource<bool>();
            EventHandler<CoreWebView2NavigationCompletedEventArgs> completed = (s, e) => done.TrySetResult(e.IsSuccess);
            Uri url = new Uri(Program.TextValue(arguments, "url"));
            if (appUri != null || url.Scheme != "http" || url.Host != "127.0.0.1" || url.IsDefaultPort ||
                url.AbsolutePath != "/" || url.Query.Length != 0 || url.UserInfo.Length != 0)
                throw new InvalidOperationException("Недопустимый адрес окна.");
            appUri = url;
            object[] min = Program.Items(arguments, "min");
            MinimumSize = Pixels((int)min[0], (int)min[1]);
            Size = Pixels((int)arguments["width"], (int)arguments["height"]);
            if (!check) CenterToScreen();
            SetWindowColor(Program.TextValue(arguments, "background"));
            // Registered before navigating so the script runs in the first document.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(Program.TextValue(arguments, "script"));
            // The handler is attached before Navigate and removed in finally; a failed navigation
            // throws.
            core.NavigationCompleted += completed;
            try { core.Navigate(url.AbsoluteUri); if (!await done.Task) throw new InvalidOperationException("Не удалось открыть интерфейс."); }
            finally { core.NavigationCompleted -= completed; }
            return null;
        }
        if (method == "evaluate") {
            if (!Trusted(core.Source)) throw new InvalidOperationException();
            string code = Program.TextValue(arguments, "script");
            // awaitPromise and returnByValue make promise results come back as plain JSON values.
            string raw = await core.CallDevToolsProtocolMethodAsync("Runtime.evaluate", Program.Json.Serialize(new { expression = code, awaitPromise = true, returnByValue = true }));
            Dictionary<string, object> answer = Program.Json.Deserialize<Dictionary<string, object>>(raw);
            // Exception details are included only in self-check mode.
            if (answer.ContainsKey("exceptionDetails")) throw new InvalidOperationException("Ошибка выполнения операции в окне. " + (check ? Program.Json.Serialize(answer["exceptionDetails"]) : ""));
            Dictionary<string, object> result = (Dictionary<string, object>)answer["result"];
            // A result with no value, such as undefined, returns null.
            return result.ContainsKey("value") ? result["value"] : null;
        }
        // Returns a PNG capture of the visible page as Base64.
        if (method == "capture") { using (MemoryStream image = new MemoryStream()) { await core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, image); return Convert.ToBase64String(image.ToArray()); } }
        if (method == "external") {
            Uri url = new Uri(Program.TextValue(arguments, "url"));
            // Only https addresses are opened, through the default handler.
            if (url.Scheme != "https") throw new InvalidOperationException();
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true });
            return null;
        }
        if (method == "openPath") {
            string target = Program.TextValue(arguments, "file");
            // Folders are accepted as given; files must exist and have a rooted path.
            if (!Directory.Exists(target) && (!File.Exists(target) || !Path.IsPathRooted(target))) throw new IOException("Файл или папка недоступны.");
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true });
            return "";
        }
        // Sends to the recycle bin; if the user cancels, an exception is thrown and becomes an
        // error reply.
        if (method == "trash") { FileSystem.DeleteFile(Program.TextValue(arguments, "file"), UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin, UICancelOption.ThrowException); return null; }
        if (method == "openDialog" || method == "saveDialog") return ChooseFile(method, arguments);
        throw new InvalidOperationException("Операция окна не поддерживается.");
    }

    /// <summary>
    /// Returns canceled with filePaths, or canceled with filePath for a save; "openDirectory" takes
    /// priority over both file modes.
    /// </summary>
    private object ChooseFile(string method, Dictionary<string, object> arguments) {
        object[] properties = Program.Items(arguments, "properties");
        string title = Program.TextValue(arguments, "title");
        if (properties.Contains("openDirectory")) {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog {
                Description = title,
                ShowNewFolderButton = properties.Contains("createDirectory")
            }) {
                bool opened = dialog.ShowDialog(this) == DialogResult.OK;
                return new { canceled = !opened, filePaths = opened ? new[] { dialog.SelectedPath } : new string[0] };
            }
        }
        using (FileDialog dialog = method == "saveDialog" ?
            (FileDialog)new SaveFileDialog { OverwritePrompt = true } :
            new OpenFileDialog {
                Multiselect = properties.Contains("multiSelections"), CheckFileExists = true
            }) {
            dialog.Title = title;
            dialog.RestoreDirectory = true;
            if (arguments.ContainsKey("filters")) {
                // Each row becomes name|patterns, e.g. name "IPA" with extensions ["ipa"] gives
                // "IPA|*.ipa", and rows are joined with |.
                dialog.Filter = string.Join("|", Program.Items(arguments, "filters").Cast<Dictionary<string, object>>().Select(row =>
                    Program.TextValue(row, "name") + "|" + string.Join(";", Program.Items(row, "extensions").Select(ext => "*." + ext))));
            }
            string path = Program.TextValue(arguments, "defaultPath");
            // The default path is split into the file name and its starting folder.
            if (!string.IsNullOrEmpty(path)) { dialog.FileName = Path.GetFileName(path); dialog.InitialDirectory = Path.GetDirectoryName(path); }
            bool opened = dialog.ShowDialog(this) == DialogResult.OK;
            if (method == "saveDialog") return new { canceled = !opened, filePath = opened ? dialog.FileName : "" };
            return new { canceled = !opened, filePaths = opened ? dialog.FileNames : new string[0] };
        }
    }
}
