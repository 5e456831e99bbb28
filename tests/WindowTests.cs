using System.IO;
using Xunit;

public class WindowTests {
    [Fact]
    public void CheckWebViewFindsChromiumOrNot() {
        byte[] output;
        Assert.Equal(0, Programs.Run(Programs.Window, "--check-webview", new byte[0], out output));
        Assert.Equal(16, Programs.Run(Programs.Window, "--check-webview", new byte[0], out output, "PATH", "/nonexistent"));
    }

    [Fact]
    public void PageInvokeResolvesThroughTheApp() {
        using (AppWindow window = new AppWindow()) {
            Assert.Equal("object", window.Evaluate("typeof wolf"));
            Assert.Equal(42, window.Evaluate("wolf.invoke('native', {method: 'evaluate', args: {script: '6*7'}})"));
        }
    }

    [Fact]
    public void UserCloseEndsAfterTheAppAnswers() {
        using (AppWindow window = new AppWindow()) {
            Programs.Command("/usr/bin/python3", "-c \"from Xlib import display, protocol, X\nd = display.Display()\nfor w in d.screen().root.query_tree().children:\n  if w.get_wm_name() == 'Wolf App Restore Lite': w.send_event(protocol.event.ClientMessage(window=w, client_type=d.intern_atom('WM_PROTOCOLS'), data=(32, [d.intern_atom('WM_DELETE_WINDOW'), X.CurrentTime, 0, 0, 0])))\nd.flush()\"");
            Assert.True(window.Ended(20000));
            Assert.Equal(0, window.Process.ExitCode);
            System.Threading.Thread.Sleep(1000);
            Assert.Equal("", window.Leftovers());
        }
    }

    [Fact]
    public void BrowserCrashIsReportedInSelfCheckMode() {
        using (AppWindow window = new AppWindow()) {
            Programs.Command("pkill", "-KILL -f -- \"--remote-debugging-port=0 --user-data-dir=" + Path.Combine(window.Data, "WebView2") + "\"");
            Assert.True(window.Ended(20000));
            Assert.Equal(1, window.Process.ExitCode);
            Assert.Equal("Окно программы закрылось. Откройте Wolf App Restore Lite снова.", File.ReadAllText(Path.Combine(window.Data, "webview-error.txt")));
        }
    }
}
