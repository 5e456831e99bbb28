/*
 * Tests the ConPtyHost program end to end: each case starts it with a sign-in tool's path and an
 * account address as arguments and reads the JSON objects it prints, one per line, on stdout.
 * SignIn drives a whole sign-in, writing JSON answers to stdin in step with the lines it reads,
 * while Programs.Run covers cases that end at once. SIGNIN_PASSWORD and SIGNIN_CODE are set in the
 * static constructor, before any case starts a process, and match the answers the cases send as
 * correct. Some cases write their own shell-script tool to produce a chosen output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;

public class ConPtyHostTests {
    /// <summary>
    /// GetFullPath collapses the four ".." steps, so the host gets an absolute path, which it
    /// requires (see the "signin-tool.exe" case in ArgumentsAreChecked).
    /// </summary>
    static readonly string Tool = Path.GetFullPath(Path.Combine(Programs.Folder("001_part"), "../../../../stubs/signin-tool.exe"));
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    static ConPtyHostTests() {
        Environment.SetEnvironmentVariable("SIGNIN_PASSWORD", "secret");
        Environment.SetEnvironmentVariable("SIGNIN_CODE", "123456");
    }

    /// <summary>
    /// Runs one sign-in: each answer is written after the next line is read, one that starts with
    /// '!' at once, and null closes stdin. Returns every line printed, and checks that no tool
    /// process is left.
    /// </summary>
    static List<Dictionary<string, object>> SignIn(string tool, string address, params string[] answers) {
        List<Dictionary<string, object>> lines = new List<Dictionary<string, object>>();
        using (Process process = Programs.Start(Programs.ConPtyHost, "\"" + tool + "\" \"" + address + "\"")) {
            foreach (string answer in answers) {
                // Only answers without '!' wait for a printed line first. With answers A and B the
                // order is: read prompt 1, write A, read prompt 2, write B; the loop below then
                // reads the rest. A null answer also reads one line before stdin is closed.
                if (answer == null || answer[0] != '!') lines.Add(Json.Deserialize<Dictionary<string, object>>(process.StandardOutput.ReadLine()));
                if (answer == null) { process.StandardInput.Close(); break; }
                process.StandardInput.WriteLine(answer.TrimStart('!')); process.StandardInput.Flush();
            }
            // Reads until the host closes stdout, so every line after the scripted answers,
            // including the final result, is collected.
            for (string line; (line = process.StandardOutput.ReadLine()) != null;) lines.Add(Json.Deserialize<Dictionary<string, object>>(line));
            Assert.True(process.WaitForExit(20000));
            // The exit code must agree with the last line: 0 when its "ok" is true, 1 otherwise.
            Assert.Equal((bool)lines[lines.Count - 1]["ok"] ? 0 : 1, process.ExitCode);
        }
        // pgrep must print nothing: no running process may still have the tool's path in its
        // command line.
        Assert.Equal("", Programs.Command("pgrep", "-af \"" + tool + "\""));
        return lines;
    }

    static Dictionary<string, object> Result(List<Dictionary<string, object>> lines) {
        Dictionary<string, object> result = lines[lines.Count - 1];
        Assert.Equal("result", result["type"]);
        return result;
    }

    /// <summary>Writes a small sign-in tool of the test's own, a shell script named .exe.</summary>
    static string WriteTool(string script) {
        // A GUID in the name keeps the scripts of different cases from colliding.
        string path = Path.Combine(Path.GetTempPath(), "tool-" + Guid.NewGuid().ToString("N") + ".exe");
        File.WriteAllText(path, "#!/bin/sh\n" + script + "\n");
        Programs.Command("chmod", "+x " + path);
        return path;
    }

    [Fact]
    public void SelfTestPasses() {
        byte[] output;
        Assert.Equal(0, Programs.Run(Programs.ConPtyHost, "--self-test", new byte[0], out output));
        Dictionary<string, object> result = Json.Deserialize<Dictionary<string, object>>(System.Text.Encoding.UTF8.GetString(output));
        Assert.Equal(true, result["ok"]);
        Assert.Equal("Проверка ConPTY выполнена.", result["message"]);
    }

    [Fact]
    public void SignInRelaysBothPromptsAndSucceeds() {
        // A successful run prints exactly three lines: the password prompt (promptId 1), the code
        // prompt (promptId 2) and the result.
        var lines = SignIn(Tool, "user@example.com", "{\"type\":\"input\",\"value\":\"secret\",\"promptId\":1}", "{\"type\":\"input\",\"value\":\"123456\",\"promptId\":2}");
        Assert.Equal("{\"type\":\"prompt\",\"kind\":\"password\",\"promptId\":1}", Json.Serialize(lines[0]));
        Assert.Equal("{\"type\":\"prompt\",\"kind\":\"code\",\"promptId\":2}", Json.Serialize(lines[1]));
        Assert.Equal(true, Result(lines)["ok"]);
        Assert.Equal("Вход выполнен.", Result(lines)["message"]);
        Assert.Equal(3, lines.Count);
    }

    [Theory]
    [InlineData("", "user@example.com", "Не указан путь к программе или адрес Apple Account.")]
    [InlineData("signin-tool.exe", "user@example.com", "Нужен абсолютный путь к программе входа.")]
    [InlineData("/tmp/missing-tool.exe", "user@example.com", "Программа входа не найдена.")]
    [InlineData("TOOL", "-e@example.com", "Введите адрес Apple Account.")]
    [InlineData("TOOL", "user@", "Проверьте адрес Apple Account.")]
    public void ArgumentsAreChecked(string tool, string address, string message) {
        byte[] output;
        string arguments = tool.Length == 0 ? "\"" + address + "\"" : "\"" + (tool == "TOOL" ? Tool : tool) + "\" \"" + address + "\"";
        Assert.Equal(1, Programs.Run(Programs.ConPtyHost, arguments, new byte[0], out output));
        Dictionary<string, object> result = Json.Deserialize<Dictionary<string, object>>(System.Text.Encoding.UTF8.GetString(output));
        Assert.Equal(false, result["ok"]);
        Assert.Equal(message, result["message"]);
    }

    [Fact]
    public void FrontEndMessagesAreChecked() {
        // The cases are a five-digit code, a second answer that reuses promptId 1, a cancel
        // message, and stdin closed by a null answer.
        Assert.Equal("Код подтверждения должен содержать шесть цифр.", Result(SignIn(Tool, "user@example.com", "{\"type\":\"input\",\"value\":\"secret\",\"promptId\":1}", "{\"type\":\"input\",\"value\":\"12345\",\"promptId\":2}"))["message"]);
        Assert.Equal("Этот запрос входа уже устарел. Повторите вход вручную.", Result(SignIn(Tool, "user@example.com", "{\"type\":\"input\",\"value\":\"secret\",\"promptId\":1}", "{\"type\":\"input\",\"value\":\"123456\",\"promptId\":1}"))["message"]);
        Assert.Equal("Вход отменён.", Result(SignIn(Tool, "user@example.com", "{\"type\":\"cancel\"}"))["message"]);
        Assert.Equal("Вход отменён: интерфейс закрыл канал.", Result(SignIn(Tool, "user@example.com", (string)null))["message"]);
        string slow = WriteTool("sleep 3; printf 'Enter password: '; read -r answer");
        // The script sleeps three seconds before prompting, and the '!' answer is written without
        // waiting, so it reaches the host before any prompt. The host then prints only the result
        // line.
        var early = SignIn(slow, "user@example.com", "!{\"type\":\"input\",\"value\":\"secret\"}");
        Assert.Single(early);
        Assert.Equal("Программа ещё не запросила данные входа.", Result(early)["message"]);
    }

    [Fact]
    public void ToolOutputIsClassified() {
        var wrong = Result(SignIn(Tool, "user@example.com", "{\"type\":\"input\",\"value\":\"wrong\",\"promptId\":1}"));
        Assert.Equal("Apple не принял данные входа. Проверьте адрес и пароль.", wrong["message"]);
        Assert.Equal("credentials_rejected", ((Dictionary<string, object>)wrong["diagnostic"])["reason"]);
        // The script prints a service error carrying 503 and exits with 1, and the diagnostic must
        // hold 503 as a number.
        var service = (Dictionary<string, object>)Result(SignIn(WriteTool("echo 'Login error: bag request failed: 503'; exit 1"), "user@example.com"))["diagnostic"];
        Assert.Equal("apple_service", service["reason"]);
        Assert.Equal(503, service["httpStatus"]);
        var rejected = Result(SignIn(WriteTool("echo '2FA code rejected'; exit 1"), "user@example.com"));
        Assert.Equal("code_rejected", rejected["errorCode"]);
        Assert.Equal("Apple не принял код подтверждения. Запросите новый код и повторите вход вручную.", rejected["message"]);
        // The tool reports success and then warns that the account was not saved, so the result is
        // not ok, the diagnostic stage is "storage" and errorCode is null.
        var unsaved = Result(SignIn(WriteTool("echo '{\"success\": true}'; echo 'warning: could not save account'"), "user@example.com"));
        Assert.Equal(false, unsaved["ok"]);
        Assert.Equal("Apple подтвердил вход, но программа не смогла сохранить аккаунт.", unsaved["message"]);
        Assert.Equal("storage", ((Dictionary<string, object>)unsaved["diagnostic"])["stage"]);
        Assert.Null(unsaved["errorCode"]);
    }
}
