/*
 * Starts the window program in self-check mode with its own data folder, and reaches its page as a
 * person's tools would: through the browser's DevTools port in DevToolsActivePort.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

internal sealed class AppWindow : IDisposable {
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    public readonly string Data = Path.Combine(Path.GetTempPath(), "wolf-" + Guid.NewGuid().ToString("N"));
    public readonly Process Process;
    /// <summary>Process id of the app that the window started.</summary>
    readonly string app;
    readonly ClientWebSocket socket = new ClientWebSocket();
    int nextId;

    /// <summary>Starts the window and waits until its page is at the app address.</summary>
    public AppWindow() {
        Directory.CreateDirectory(Data);
        Process = Programs.Start(Programs.Window, "--self-check", "WOLF_MOVE_SELF_CHECK_DATA", Data);
        string portFile = Path.Combine(Data, "WebView2", "DevToolsActivePort");
        for (Stopwatch clock = Stopwatch.StartNew(); socket.State != WebSocketState.Open; Thread.Sleep(200)) {
            Assert.True(clock.ElapsedMilliseconds < 30000 && !Process.HasExited, "the app page did not open");
            if (!File.Exists(portFile)) continue;
            string list;
            try { list = new WebClient().DownloadString("http://127.0.0.1:" + File.ReadAllLines(portFile)[0] + "/json/list"); } catch (WebException) { continue; }
            Dictionary<string, object> page = ((object[])Json.DeserializeObject(list)).Cast<Dictionary<string, object>>()
                .FirstOrDefault(target => (string)target["type"] == "page" && ((string)target["url"]).StartsWith("http://127.0.0.1:"));
            if (page != null) socket.ConnectAsync(new Uri((string)page["webSocketDebuggerUrl"]), CancellationToken.None).Wait();
        }
        app = Programs.Command("pgrep", "-P " + Process.Id + " -f app/main.cjs").Trim();
        Assert.NotEqual("", app);
    }

    /// <summary>One DevTools command on the page; events on the way are skipped.</summary>
    public Dictionary<string, object> Call(string method, object parameters) {
        int id = ++nextId;
        byte[] bytes = Encoding.UTF8.GetBytes(Json.Serialize(new { id = id, method = method, @params = parameters }));
        socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
        byte[] buffer = new byte[1 << 16];
        while (true) {
            MemoryStream message = new MemoryStream();
            WebSocketReceiveResult part;
            do {
                var receiving = socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                Assert.True(receiving.Wait(60000), method + " got no answer");
                part = receiving.Result;
                message.Write(buffer, 0, part.Count);
            } while (!part.EndOfMessage);
            Dictionary<string, object> answer = (Dictionary<string, object>)Json.DeserializeObject(Encoding.UTF8.GetString(message.ToArray()));
            if (!answer.ContainsKey("id") || (int)answer["id"] != id) continue;
            if (answer.ContainsKey("error")) throw new InvalidOperationException(Json.Serialize(answer["error"]));
            return (Dictionary<string, object>)answer["result"];
        }
    }

    /// <summary>The value of an expression in the page, promises awaited; a rejection throws with its message.</summary>
    public object Evaluate(string expression) {
        Dictionary<string, object> answer = Call("Runtime.evaluate", new { expression = expression, awaitPromise = true, returnByValue = true });
        if (answer.ContainsKey("exceptionDetails")) throw new InvalidOperationException((string)((Dictionary<string, object>)((Dictionary<string, object>)answer["exceptionDetails"])["exception"])["description"]);
        Dictionary<string, object> result = (Dictionary<string, object>)answer["result"];
        return result.ContainsKey("value") ? result["value"] : null;
    }

    /// <summary>Processes of this window's browser and app that are still running.</summary>
    public string Leftovers() {
        return (Programs.Command("pgrep", "-af \"" + Data + "\"") + Programs.Command("ps", "-o args= -p " + app)).Trim();
    }

    public bool Ended(int milliseconds) { return Process.WaitForExit(milliseconds); }

    public void Dispose() {
        socket.Dispose();
        if (!Process.HasExited) Process.Kill();
        Process.WaitForExit();
        Programs.Command("pkill", "-KILL -f \"" + Data + "\"");
        Thread.Sleep(500);
        Directory.Delete(Data, true);
    }
}
