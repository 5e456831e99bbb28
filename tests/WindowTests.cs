/*
 * Runs the window program inside AppWindow and drives it from outside. Page script is evaluated
 * against the wolf object, X11 windows are found and poked with xdotool and python3-xlib, and
 * dialogs are answered with simulated keys. The tests check what page calls return, which calls
 * are refused and with what message, how the window's visibility, size and color change, and the
 * exit code the process ends with.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class WindowTests {
    /// <summary>
    /// Anchored so that xdotool's --name pattern matches only this exact title.
    /// </summary>
    const string Title = "^Wolf App Restore Lite$";

    /// <summary>Runs python3-xlib code with d, the display, and X at hand.</summary>
    static string Xlib(string code) {
        // The given code runs after d is created, and d.flush() runs last so queued requests such
        // as sent events reach the X server. Trim drops print's newline.
        return Programs.Command("/usr/bin/python3", "-c \"from Xlib import display, protocol, X\nd = display.Display()\n" + code + "\nd.flush()\"").Trim();
    }

    /// <summary>
    /// For example, Native("evaluate", "{script: '6*7'}") gives wolf.invoke('native', {method:
    /// 'evaluate', args: {script: '6*7'}}).
    /// </summary>
    static string Invoke(string action, string payload) { return "wolf.invoke('" + action + "', " + payload + ")"; }
    static string Native(string method, string args) { return Invoke("native", "{method: '" + method + "', args: " + args + "}"); }

    /// <summary>The message of a page call that must be refused.</summary>
    static string Refusal(AppWindow window, string call) {
        // Both outcomes become a string: a resolved call gives 'no error' and a rejected one gives
        // its message.
        return (string)window.Evaluate(call + ".then(() => 'no error', error => error.message)");
    }

    /// <summary>Evaluates a call that opens the dialog with this title, answers it with xdotool under the mouse, and returns the value.</summary>
    static object Answer(AppWindow window, string title, string call, params string[] commands) {
        // The call runs on a worker task because it only completes once the dialog is answered,
        // while this thread finds the dialog and sends the keys.
        Task<object> answer = Task.Run(() => window.Evaluate(call));
        Programs.WaitForWindow(title);
        Programs.Command("xdotool", "mousemove 640 512");
        foreach (string command in commands) Programs.Command("xdotool", command);
        Assert.True(answer.Wait(20000), "the dialog did not close");
        return answer.Result;
    }

    [Fact]
    public void CheckWebViewFindsChromiumOrNot() {
        byte[] output;
        Assert.Equal(0, Programs.Run(Programs.Window, "--check-webview", new byte[0], out output));
        // With PATH set to a missing folder, the same check must end with code 16 instead of 0.
        Assert.Equal(16, Programs.Run(Programs.Window, "--check-webview", new byte[0], out output, "PATH", "/nonexistent"));
    }

    [Fact]
    public void PageInvokeResolvesThroughTheApp() {
        using (AppWindow window = new AppWindow()) {
            Assert.Equal("object", window.Evaluate("typeof wolf"));
            // 6*7 evaluated through the native route comes back to the test as the number 42.
            Assert.Equal(42, window.Evaluate(Native("evaluate", "{script: '6*7'}")));
        }
    }

    [Fact]
    public void UserCloseEndsAfterTheAppAnswers() {
        using (AppWindow window = new AppWindow()) {
            // Sends WM_DELETE_WINDOW, the message a window manager sends on a close click, to each
            // top-level window with the app's name.
            Xlib("for w in d.screen().root.query_tree().children:\n  if w.get_wm_name() == 'Wolf App Restore Lite': w.send_event(protocol.event.ClientMessage(window=w, client_type=d.intern_atom('WM_PROTOCOLS'), data=(32, [d.intern_atom('WM_DELETE_WINDOW'), X.CurrentTime, 0, 0, 0])))");
            Assert.True(window.Ended(20000));
            Assert.Equal(0, window.Process.ExitCode);
            Thread.Sleep(1000);
            Assert.Equal("", window.Leftovers());
        }
    }

    [Fact]
    public void BrowserCrashIsReportedInSelfCheckMode() {
        using (AppWindow window = new AppWindow()) {
            // SIGKILL goes to the process whose command line holds the debugging-port flag and
            // this window's WebView2 data folder, imitating a browser crash.
            Programs.Command("pkill", "-KILL -f -- \"--remote-debugging-port=0 --user-data-dir=" + Path.Combine(window.Data, "WebView2") + "\"");
            Assert.True(window.Ended(20000));
            // The program must then end with code 1 and leave the fixed message in
            // webview-error.txt.
            Assert.Equal(1, window.Process.ExitCode);
            Assert.Equal("Окно программы закрылось. Откройте Wolf App Restore Lite снова.", File.ReadAllText(Path.Combine(window.Data, "webview-error.txt")));
        }
    }

    [Fact]
    public void WindowActionsChangeTheForm() {
        using (AppWindow window = new AppWindow()) {
            // This id is kept so that the search after show can prove the same window came back.
            string id = Programs.Command("xdotool", "search --name \"" + Title + "\"").Trim();
            window.Evaluate(Invoke("window", "{action: 'hide'}"));
            Assert.Equal("", Programs.Command("xdotool", "search --onlyvisible --name \"" + Title + "\"").Trim());
            window.Evaluate(Invoke("window", "{action: 'show'}"));
            Assert.Equal(id, Programs.Command("xdotool", "search --onlyvisible --name \"" + Title + "\"").Trim());
            // With a 500x400 minimum in place, 800x600 is applied as asked, but 100x100 is raised
            // to 500x400.
            window.Evaluate(Invoke("window", "{action: 'minimum', width: 500, height: 400}"));
            window.Evaluate(Invoke("window", "{action: 'size', width: 800, height: 600}"));
            Assert.Contains("Geometry: 800x600", Programs.Command("xdotool", "getwindowgeometry " + id));
            window.Evaluate(Invoke("window", "{action: 'size', width: 100, height: 100}"));
            Assert.Contains("Geometry: 500x400", Programs.Command("xdotool", "getwindowgeometry " + id));
            Programs.Command("xdotool", "windowmove --sync " + id + " 0 0");
            foreach (string color in new[] { "ffffff", "141415" }) {
                window.Evaluate(Invoke("window", "{action: 'color', color: '#" + color + "'}"));
                Thread.Sleep(500);
                // Reads the pixel at 100,100 and reverses its first three bytes, data[2::-1], into
                // the rrggbb order of the compared color.
                Assert.Equal(color, Xlib("print(d.create_resource_object('window', " + id + ").get_image(100, 100, 1, 1, X.ZPixmap, 0xffffffff).data[2::-1].hex())"));
            }
        }
    }

    [Fact]
    public void EvaluateAndCaptureAnswerThePage() {
        using (AppWindow window = new AppWindow()) {
            // A script that returns a promise resolves with the promise's value, here 'late' after
            // 100 ms.
            Assert.Equal("late", window.Evaluate(Native("evaluate", "{script: 'new Promise(done => setTimeout(() => done(\"late\"), 100))'}")));
            string thrown = Refusal(window, Native("evaluate", "{script: '(() => { throw new Error(\"boom\") })()'}"));
            // A thrown error is rejected with a fixed prefix followed by text that holds the
            // script's own message.
            Assert.StartsWith("Ошибка выполнения операции в окне. ", thrown);
            Assert.Contains("boom", thrown);
            // capture answers with base64 image bytes, and decoding them into a Bitmap larger than
            // 100x100 shows that a real picture came back.
            using (Bitmap image = new Bitmap(new MemoryStream(Convert.FromBase64String((string)window.Evaluate(Native("capture", "{}")))))) {
                Assert.True(image.Width > 100 && image.Height > 100);
            }
        }
    }

    [Fact]
    public void UnsafeRequestsAreRefused() {
        using (AppWindow window = new AppWindow()) {
            // Navigating to the page's own address, opening an external link, a missing file or
            // the program's exe are all refused.
            Assert.Equal("Недопустимый адрес окна.", Refusal(window, Native("navigate", "{url: location.href, min: [1, 1], width: 1, height: 1, background: '#000000', script: ''}")));
            Assert.NotEqual("no error", Refusal(window, Native("external", "{url: 'http://example.com/'}")));
            Assert.Equal("Файл или папка недоступны.", Refusal(window, Native("openPath", "{file: '/nonexistent/file.ipa'}")));
            Assert.Equal("Файл или папка недоступны.", Refusal(window, Native("openPath", "{file: 'WolfAppRestoreLite.exe'}")));
        }
    }

    [Fact]
    public void TrashRemovesTheFile() {
        using (AppWindow window = new AppWindow()) {
            string file = Path.Combine(window.Data, "old.ipa");
            File.WriteAllText(file, "old");
            Assert.Null(window.Evaluate(Native("trash", "{file: '" + file + "'}")));
            Assert.False(File.Exists(file));
        }
    }

    [Fact]
    public void DialogsAnswerCanceledOrThePath() {
        using (AppWindow window = new AppWindow()) {
            // Escape cancels the save dialog, which answers canceled true and an empty filePath.
            var canceled = (Dictionary<string, object>)Answer(window, "Save", Native("saveDialog", "{title: 'Save', defaultPath: '/tmp/new.ipa'}"), "key Escape");
            Assert.Equal(true, canceled["canceled"]);
            Assert.Equal("", canceled["filePath"]);
            string chosen = Path.Combine(window.Data, "chosen.ipa");
            File.WriteAllText(chosen, "ipa");
            // The path is typed with a 50 ms delay per key and confirmed with Return, so filePaths
            // holds just that one file.
            var opened = (Dictionary<string, object>)Answer(window, "Open", Native("openDialog", "{title: 'Open', properties: ['openFile', 'multiSelections'], filters: [{name: 'IPA', extensions: ['ipa']}]}"), "type --delay 50 " + chosen, "key Return");
            Assert.Equal(false, opened["canceled"]);
            Assert.Equal(new object[] { chosen }, (object[])opened["filePaths"]);
        }
    }

    [Fact]
    public void DroppedFilesReachTheAppAndOthersAreRefused() {
        using (AppWindow window = new AppWindow()) {
            // DevTools Input events for drag enter, drag over and drop are sent in that order at
            // 200,200, carrying two paths.
            foreach (string type in new[] { "dragEnter", "dragOver", "drop" })
                window.Call("Input.dispatchDragEvent", new { type = type, x = 200, y = 200, data = new { items = new object[0], files = new[] { "/tmp/one.ipa", "/tmp/two.ipa" }, dragOperationsMask = 1 } });
            Thread.Sleep(1000);
            Assert.Equal("/tmp/one.ipa\n/tmp/two.ipa", window.Evaluate("document.getElementById('drop').textContent"));
            // Calling dropFiles directly with no files, or with a Blob that is not a file on disk,
            // is refused.
            Assert.Equal("Перетащите IPA-файлы с этого компьютера.", Refusal(window, "wolf.dropFiles([])"));
            Assert.Equal("Перетащите IPA-файлы с этого компьютера.", Refusal(window, "wolf.dropFiles([new Blob(['x'])])"));
        }
    }

    [Fact]
    public void ExitEndsWithTheAppsCode() {
        using (AppWindow window = new AppWindow()) {
            // Appending '; 0' gives the evaluated script a plain final value instead of the invoke
            // call's result.
            window.Evaluate(Invoke("exit", "{code: 7}") + "; 0");
            Assert.True(window.Ended(20000));
            Assert.Equal(7, window.Process.ExitCode);
        }
    }
}
